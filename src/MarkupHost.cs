/*
 * Opens a window that serves a local web folder and shows it in an embedded WebView2 view. Start
 * checks the bundled files and processor type, starts StaticServer on a port remembered in the
 * data folder, then sets up the browser with navigation limits and the feedback bridge before
 * loading the home address. Saves requested by the server go through PresentSave on the UI thread,
 * which reports the outcome to the page and always calls FinishedSave.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

class MarkupHost : Form
{
    static String DataFolder;
    static String Root = AppDomain.CurrentDomain.BaseDirectory;
    WebView2 View;
    StaticServer Server;
    int OriginPort;

    [STAThread]
    static void Main(String[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            String defaultFolder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Mark up");
            String requested = Environment.GetEnvironmentVariable("MARKUP_DATA_DIR");
            // When MARKUP_DATA_DIR is set, it replaces the per-user folder and is made absolute.
            DataFolder = String.IsNullOrEmpty(requested)
                ? defaultFolder
                : Path.GetFullPath(requested);
            Directory.CreateDirectory(DataFolder);
            Application.Run(new MarkupHost());
        }
        catch (Exception error)
        {
            // Any startup failure sets exit code 1 and is shown to the user instead of crashing.
            Environment.ExitCode = 1;
            MessageBox.Show(error.Message, "Mark up could not open",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    MarkupHost()
    {
        Text = "Mark up";
        Size = new Size(1280, 840);
        MinimumSize = new Size(880, 560);
        StartPosition = FormStartPosition.CenterScreen;
        View = new WebView2();
        View.Dock = DockStyle.Fill;
        Controls.Add(View);
        FormClosing += delegate { if (Server != null) Server.Stop(); };
        // Start runs only once the window is shown. If it fails, the message is displayed and the
        // form closes, which also stops any server that was started.
        Shown += async delegate
        {
            try { await Start(); }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "Mark up");
                Close();
            }
        };
    }

    // One process architecture, one server, one browsing surface.
    async Task Start()
    {
        String root = Path.Combine(Root, "web");
        String loader = Path.Combine(Root, "WebView2Loader.dll");
        String index = Path.Combine(root, "index.html");
        if (!File.Exists(index) || !File.Exists(loader))
            throw new Exception("Mark up's files are incomplete. Keep every file in this folder together.");
        // PeMachine returns 0 for an unreadable header, so a damaged loader fails the comparison.
        ushort expected = PeMachine(loader);
        try
        {
            ushort process, native;
            if (IsWow64Process2(Process.GetCurrentProcess().Handle, out process, out native))
            {
                // IsWow64Process2 reports 0 for the process machine when the process is not
                // emulated, so the native machine is used instead.
                ushort actual = process == 0 ? native : process;
                // The error is raised only when the loader matches neither the running machine nor
                // this executable's own image.
                if (actual != 0 && actual != expected
                    && PeMachine(Process.GetCurrentProcess().MainModule.FileName) != expected)
                    throw new Exception("This Mark up folder is for a different kind of Windows PC. Intel or AMD needs the Windows-x64 folder. ARM needs the Windows-ARM64 folder.");
            }
        }
        catch (EntryPointNotFoundException) { }
        Server = new StaticServer(root);
        Server.SaveRequested += PresentSave;
        Directory.CreateDirectory(DataFolder);
        String portFile = Path.Combine(DataFolder, "library-port.txt");
        int savedPort = 0;
        // A port file that exists must hold a number from 1024 to 65535, so a remembered value can
        // never be 0.
        if (File.Exists(portFile) && (!int.TryParse(File.ReadAllText(portFile), out savedPort)
            || savedPort < 1024 || savedPort > 65535))
            throw new IOException("The picture library port setting is unreadable. Your pictures have not been changed.");
        try { OriginPort = Server.Start(savedPort); }
        catch (SocketException)
        {
            throw new IOException("The picture library is in use. Close the other instance of Mark up and try again.");
        }
        // This branch runs only when no port file existed. CreateNew then stores whatever port
        // Server.Start returned, and it fails rather than overwrite a file that appeared in the
        // meantime.
        if (savedPort == 0)
            using (var writer = new StreamWriter(new FileStream(portFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                writer.Write(OriginPort);
        String data = Path.Combine(DataFolder, "WebView");
        Directory.CreateDirectory(data);

        // Browser profile data lives under the data folder, kept apart from other WebView2 users.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            null, data, new CoreWebView2EnvironmentOptions("--lang=en-US"));
        await View.EnsureCoreWebView2Async(environment);
        View.CoreWebView2.Settings.AreDevToolsEnabled = false;
        View.CoreWebView2.Settings.IsStatusBarEnabled = false;
        await View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.markupDesktop=true;");
        View.CoreWebView2.NavigationStarting += delegate(Object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Trusted(e.Uri)) e.Cancel = true;
        };
        View.CoreWebView2.NewWindowRequested += delegate(Object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Pop-ups are always suppressed, and a trusted target opens in the same view instead.
            e.Handled = true;
            if (Trusted(e.Uri)) View.CoreWebView2.Navigate(e.Uri);
        };
        String home = "http://127.0.0.1:" + OriginPort + "/";
        // The feedback script is registered before Source is set, so it already applies to the
        // first page load.
        await Productivity.FeedbackWeb.Bind(View.CoreWebView2, home, DataFolder, "Mark up");
        View.Source = new Uri(home);
    }

    // A copied picture leaves only through the native save dialog.
    void PresentSave(byte[] png, String name)
    {
        // BeginInvoke queues the dialog onto the form's UI thread, whatever thread raises
        // SaveRequested.
        BeginInvoke(new Action(delegate
        {
            try
            {
                using (var dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save a copy";
                    dialog.FileName = name;
                    // A name ending in .zip, in any case, gets the batch filter and extension.
                    // Every other name is treated as a PNG.
                    Boolean archive = name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                    dialog.Filter = archive ? "Screenshot batch|*.zip" : "PNG picture|*.png";
                    dialog.DefaultExt = archive ? "zip" : "png";
                    dialog.AddExtension = true;
                    dialog.OverwritePrompt = true;
                    // Cancelling tells the page false. The finally block still releases the server.
                    if (dialog.ShowDialog(this) != DialogResult.OK) { ReportSaved(false); return; }
                    File.WriteAllBytes(dialog.FileName, png);
                    ReportSaved(true);
                }
            }
            catch (Exception error)
            {
                ReportSaved(false);
                MessageBox.Show(this, error.Message, "The copy could not be saved.");
            }
            finally { Server.FinishedSave(); }
        }));
    }

    void ReportSaved(Boolean ok)
    {
        // Before the browser exists there is no page to notify. The call invokes markupSaved only
        // if the page defines it, and its result is not awaited.
        if (View.CoreWebView2 == null) return;
        View.CoreWebView2.ExecuteScriptAsync("window.markupSaved&&window.markupSaved("
            + (ok ? "true" : "false") + ")");
    }

    // Only the exact local origin and about:blank may stay in the surface.
    Boolean Trusted(String uri)
    {
        Uri parsed;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) return false;
        if (parsed.Scheme == "about" && parsed.AbsolutePath == "blank") return true;
        return parsed.Scheme == "http" && parsed.Host == "127.0.0.1"
            && parsed.Port == OriginPort && String.IsNullOrEmpty(parsed.UserInfo);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

    static ushort PeMachine(String path)
    {
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Checks the MZ and PE signatures, following the offset stored at byte 60. It returns
            // the machine field two bytes after the PE signature, or 0 when any check fails.
            if (file.Length < 64) return 0;
            var dos = new Byte[64];
            if (file.Read(dos, 0, 64) < 64 || dos[0] != 0x4D || dos[1] != 0x5A) return 0;
            int offset = BitConverter.ToInt32(dos, 60);
            if (offset <= 0 || offset > file.Length - 6) return 0;
            file.Position = offset;
            var header = new Byte[6];
            if (file.Read(header, 0, 6) < 6 || header[0] != 0x50 || header[1] != 0x45) return 0;
            return BitConverter.ToUInt16(header, 4);
        }
    }

}
