/*
 * A stand-in for the Microsoft Edge WebView2 runtime and its package, for machines that lack them.
 * It renders no page. It holds only the members that Mark up calls, under their real names, and
 * prints what the browser would do: "startup-script SCRIPT", "script SCRIPT", "message JSON",
 * "blocked URI", "loaded URI STATUS" and "window URI". The page's side comes from standard input,
 * one action a line: "navigate URI", "open URI" and "post JSON".
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The argument is dropped in this stub, while the real class keeps it in
        /// AdditionalBrowserArguments and passes it to the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null)
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Both settings start false in this stub, while the real runtime starts them true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly Action<string> Print;

        internal CoreWebView2(Action<string> print)
        {
            Print = print;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Print("startup-script " + javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print("script " + javaScript);
            // This stub always returns the string "null" and runs nothing, while the real call
            // returns the script's result as JSON.
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Print("message " + webMessageAsJson);
        }

        /// <summary>
        /// In this stub NavigationStarting fires and Source changes before Navigate returns, while
        /// the real Navigate is asynchronous and raises its events later.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null)
            {
                NavigationStarting(this, e);
            }
            if (e.Cancel)
            {
                Print("blocked " + uri);
                return;
            }
            Source = uri;
            Print("loaded " + uri + Status(uri));
        }

        /// <summary>
        /// Runs one action of the page: "navigate URI", "open URI" or "post JSON".
        /// </summary>
        internal void Act(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string argument = space < 0 ? "" : line.Substring(space + 1);
            if (verb == "navigate")
            {
                Navigate(argument);
            }
            else if (verb == "open")
            {
                CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(argument);
                if (NewWindowRequested != null)
                {
                    NewWindowRequested(this, e);
                }
                if (!e.Handled)
                {
                    Print("window " + argument);
                }
            }
            else if (verb == "post" && WebMessageReceived != null)
            {
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, argument));
            }
        }

        /// <summary>
        /// GETs an http address and returns " " and its status number, or "" when nothing answers.
        /// </summary>
        private static string Status(string uri)
        {
            if (!uri.StartsWith("http://") && !uri.StartsWith("https://"))
            {
                return "";
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) WebRequest.Create(uri).GetResponse();
            }
            catch (WebException error)
            {
                response = error.Response as HttpWebResponse;
            }
            if (response == null)
            {
                return "";
            }
            using (response)
            {
                return " " + (int) response.StatusCode;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    // A Panel, since Mono does not dock a text box that fills a plain Control.
    public class WebView2 : Panel
    {
        private readonly TextBox Lines = new TextBox();

        public WebView2()
        {
            Lines.Multiline = true;
            Lines.ReadOnly = true;
            Lines.ScrollBars = ScrollBars.Vertical;
            Lines.Dock = DockStyle.Fill;
            Controls.Add(Lines);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            // Setting this throws in the stub until EnsureCoreWebView2Async has run, while the
            // real control starts initialization itself when Source is set.
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        /// <summary>
        /// Creates the browser and starts reading the page's actions from standard input, each one
        /// run on the UI thread.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2(Print);
            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string action = line;
                    BeginInvoke(new Action(delegate { CoreWebView2.Act(action); }));
                }
            });
            reader.IsBackground = true;
            reader.Start();
            return Task.FromResult(0);
        }

        private void Print(string line)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
            if (InvokeRequired)
            {
                BeginInvoke(new Action(delegate { Lines.AppendText(line + Environment.NewLine); }));
            }
            else
            {
                Lines.AppendText(line + Environment.NewLine);
            }
        }
    }
}
