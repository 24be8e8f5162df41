/*
 * Connects a WebView2 page to a local feedback store under the given root folder. Bind marks only
 * the top-level document at the exact page address, then answers web messages that carry a GUID
 * request id and a report object. Each reply echoes that id with either the stored reports or the
 * newly saved report.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Productivity
{
    static class FeedbackWeb
    {
        // The host parses a specific message shape itself and never runs
        // arbitrary page text.
        internal static async Task Bind(CoreWebView2 web, string page, string root, string product)
        {
            var store = new SuiteFeedback(root, product);
            // The address is serialized as a quoted string so the script compares it literally,
            // and frames never get the flag.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(window.top===window && location.href==="
                + store.Json.Serialize(page) + "){window.suiteFeedbackDesktop=true;}").ConfigureAwait(true);
            web.WebMessageReceived += delegate(Object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                // Messages from other documents are ignored, and so are messages that arrive after
                // the view has navigated away.
                if (e.Source != page || web.Source != page) return;
                String request = null;
                try
                {
                    String raw = e.WebMessageAsJson;
                    // A plain text check skips unrelated messages before deserializing them.
                    if (raw.IndexOf("\"feedbackRequest\"", StringComparison.Ordinal) < 0) return;
                    var body = store.Json.Deserialize<Dictionary<String, Object>>(raw);
                    if (body == null || !body.ContainsKey("feedbackRequest")) return;
                    request = body["feedbackRequest"] as String;
                    Guid id;
                    if (!Guid.TryParseExact(request, "D", out id)) return;
                    var submitted = (Dictionary<String, Object>)body["report"];
                    // An empty report means read all reports. Otherwise kind, name and message are
                    // saved, and a missing key or a wrong type throws into the catch.
                    Object result = submitted.Count == 0
                        ? (Object)new { reports = store.Read() }
                        : (Object)new { report = store.Save((String)submitted["kind"],
                            (String)submitted["name"], (String)submitted["message"]) };
                    web.PostWebMessageAsJson(store.Json.Serialize(new { feedbackReply = request, value = result }));
                }
                catch
                {
                    // An error reply is sent only when the id was already read and the view is
                    // still on the page.
                    if (request != null && web.Source == page) web.PostWebMessageAsJson(
                        store.Json.Serialize(new { feedbackReply = request, error = "Could not access feedback." }));
                }
            };
        }
    }
}
