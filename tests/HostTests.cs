/*
 * Drives MarkupHost through reflection: each test points the static DataFolder at a fresh
 * temporary folder, creates the host through its non-public constructor and awaits its private
 * Start. The tests then act as the page through the stub browser's Act. They read what the program
 * does from console output, which the constructor redirects into Printed. Feedback goes out as
 * JSON posts, and the reply is the first "message" line printed. Dispose stops the host's
 * StaticServer and only then restores the console.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// MarkupHost keeps its data folder in a static field and the stand-in prints to the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests : IDisposable
{
    /// <summary>
    /// One flag set reaches both the static DataFolder and the instance members Server, View and
    /// Start.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own empty data
    /// folder.
    /// </summary>
    private readonly string Data = Path.Combine(Path.GetTempPath(), "markup-" + Guid.NewGuid());
    private readonly StringWriter Printed = new StringWriter();
    /// <summary>
    /// This is captured when the field is initialized, before the constructor redirects the
    /// console, so Dispose can put the real writer back.
    /// </summary>
    private readonly TextWriter Original = Console.Out;
    private MarkupHost Host;

    public HostTests()
    {
        Directory.CreateDirectory(Data);
        Console.SetOut(Printed);
    }

    public void Dispose()
    {
        StopHost();
        Console.SetOut(Original);
    }

    // Start as the Shown handler calls it, on a new window over Data.
    private void Start()
    {
        // The earlier host's server is stopped first. A second Start in the same test reuses the
        // saved port, and a port that is still held makes Start fail with "in use".
        StopHost();
        // The field is static, so it is set with a null target before the host instance exists.
        typeof(MarkupHost).GetField("DataFolder", Hidden).SetValue(null, Data);
        Host = (MarkupHost) Activator.CreateInstance(typeof(MarkupHost), true);
        ((Task) typeof(MarkupHost).GetMethod("Start", Hidden).Invoke(Host, null)).GetAwaiter().GetResult();
    }

    private void StopHost()
    {
        // Host is checked first because Field reads its value from Host.
        if (Host != null && Field<StaticServer>("Server") != null)
        {
            Field<StaticServer>("Server").Stop();
        }
        Host = null;
    }

    private T Field<T>(string name)
    {
        return (T) typeof(MarkupHost).GetField(name, Hidden).GetValue(Host);
    }

    private CoreWebView2 Core
    {
        get { return Field<WebView2>("View").CoreWebView2; }
    }

    private string PortFile
    {
        get { return Path.Combine(Data, "library-port.txt"); }
    }

    private string Home
    {
        get { return "http://127.0.0.1:" + File.ReadAllText(PortFile) + "/"; }
    }

    // Posts as the page and returns the program's reply, or null when it sends none.
    private string Post(string json)
    {
        // The buffer is cleared so that only this post's output is searched. Substring(8) drops
        // "message ", and Trim removes the "\r" left by splitting on '\n'.
        Printed.GetStringBuilder().Clear();
        Core.Act("post " + json);
        foreach (string line in Printed.ToString().Split('\n'))
        {
            if (line.StartsWith("message "))
            {
                return line.Substring(8).Trim();
            }
        }
        return null;
    }

    private string Report(string id, string report)
    {
        // The report is inserted as raw JSON, so {"feedbackRequest":"ID","report":{...}} is what
        // the page would post.
        return Post("{\"feedbackRequest\":\"" + id + "\",\"report\":" + report + "}");
    }

    [Fact]
    public void StartRemembersThePortAndServesThePage()
    {
        Start();
        // The second Start must come back to this same address, which shows that the port saved in
        // the data folder is reused.
        string home = Home;
        Assert.Equal(home, Core.Source);
        Assert.Contains("loaded " + home + " 200", Printed.ToString());
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html")),
            new WebClient().DownloadString(home));
        Start();
        Assert.Equal(home, Core.Source);
        Assert.True(Directory.Exists(Path.Combine(Data, "WebView")));
    }

    [Fact]
    public void StartRefusesAnUnreadableOrTakenPort()
    {
        // Both a non-number and 80 are refused with the same message, and the file keeps the bad
        // setting rather than being rewritten.
        foreach (string setting in new[] { "abc", "80" })
        {
            File.WriteAllText(PortFile, setting);
            IOException error = Assert.Throws<IOException>(() => Start());
            Assert.Contains("port setting is unreadable", error.Message);
            Assert.Equal(setting, File.ReadAllText(PortFile));
        }
        // Port 0 lets the system choose a free port, which stays held while Start tries to use it.
        TcpListener other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        try
        {
            File.WriteAllText(PortFile, ((IPEndPoint) other.LocalEndpoint).Port.ToString());
            Assert.StartsWith("The picture library is in use", Assert.Throws<IOException>(() => Start()).Message);
        }
        finally
        {
            other.Stop();
        }
    }

    [Fact]
    public void ViewStaysOnTheProgramsPage()
    {
        Start();
        string home = Home;
        // A navigation to an outside address is cancelled and the view stays home. about:blank is
        // allowed. Opening an outside window neither navigates nor prints "window". Opening a page
        // of the program loads it in the same view.
        Core.Act("navigate https://example.com/");
        Assert.Equal(home, Core.Source);
        Core.Act("navigate about:blank");
        Assert.Equal("about:blank", Core.Source);
        Core.Act("open https://example.com/");
        Assert.Equal("about:blank", Core.Source);
        Core.Act("open " + home + "index.html");
        Assert.Equal(home + "index.html", Core.Source);
        Assert.DoesNotContain("window https://example.com/", Printed.ToString());
    }

    [Fact]
    public void FeedbackIsStoredAndEchoed()
    {
        Start();
        string id = Guid.NewGuid().ToString();
        // The reply echoes the request id and returns the stored report, whose id is also the
        // file's name.
        string reply = Report(id, "{\"kind\":\"issue\",\"name\":\"Ann\",\"message\":\"Too dark\"}");
        Assert.StartsWith("{\"feedbackReply\":\"" + id + "\",\"value\":{\"report\":{\"id\":\"", reply);
        string stored = Directory.GetFiles(Path.Combine(Data, "FeedbackReports"), "*.json")[0];
        Assert.Contains("\"id\":\"" + Path.GetFileNameWithoutExtension(stored) + "\"", reply);
        Assert.Contains("\"message\":\"Too dark\"", File.ReadAllText(stored));
    }

    [Fact]
    public void FeedbackReadsReportsNewestFirst()
    {
        Start();
        Report(Guid.NewGuid().ToString(), "{\"kind\":\"issue\",\"name\":\"\",\"message\":\"first\"}");
        // The pause keeps the two reports from being saved at the same instant, so their order is
        // definite.
        System.Threading.Thread.Sleep(20);
        Report(Guid.NewGuid().ToString(), "{\"kind\":\"recommendation\",\"name\":\"\",\"message\":\"second\"}");
        // An empty report asks for the stored reports instead of saving one.
        string reply = Report(Guid.NewGuid().ToString(), "{}");
        Assert.Contains("\"value\":{\"reports\":[", reply);
        Assert.True(reply.IndexOf("second") < reply.IndexOf("first"));
    }

    [Fact]
    public void FeedbackAnswersBadReportsWithAnError()
    {
        Start();
        // An unknown kind and a blank message each get the fixed error, and no reports folder is
        // created.
        foreach (string report in new[] { "{\"kind\":\"praise\",\"name\":\"\",\"message\":\"x\"}", "{\"kind\":\"issue\",\"name\":\"\",\"message\":\" \"}" })
        {
            string id = Guid.NewGuid().ToString();
            Assert.Equal("{\"feedbackReply\":\"" + id + "\",\"error\":\"Could not access feedback.\"}", Report(id, report));
        }
        Assert.False(Directory.Exists(Path.Combine(Data, "FeedbackReports")));
    }

    [Fact]
    public void FeedbackIgnoresOtherAddressesAndIds()
    {
        Start();
        // A post whose id is not a GUID gets no reply. After the view leaves the home page, even a
        // valid post gets none.
        Assert.Null(Report("not-a-guid", "{}"));
        Core.Act("navigate about:blank");
        Assert.Null(Report(Guid.NewGuid().ToString(), "{}"));
    }

    [Fact]
    public void FeedbackReadFailsOnAForeignOrMisnamedReport()
    {
        Start();
        string folder = Path.Combine(Data, "FeedbackReports");
        Directory.CreateDirectory(folder);
        string name = Guid.NewGuid().ToString();
        // The same file is written twice: first with a matching id but another app, then with Mark
        // up as the app but an id that differs from the file name. Either one makes the whole read
        // fail.
        foreach (string stored in new[] { "{\"id\":\"" + name + "\",\"app\":\"Other\",\"message\":\"x\"}", "{\"id\":\"" + Guid.NewGuid() + "\",\"app\":\"Mark up\",\"message\":\"x\"}" })
        {
            File.WriteAllText(Path.Combine(folder, name + ".json"), stored);
            Assert.Contains("\"error\":\"Could not access feedback.\"", Report(Guid.NewGuid().ToString(), "{}"));
        }
    }
}
