/*
 * Tests StaticServer with HTTP/1.0 requests written by hand over raw TCP, against the web folder
 * beside the test binary. Each test starts its own server on the port that Start(0) returns. It
 * records every save through SaveRequested and stops the server in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class StaticServerTests : IDisposable
{
    private readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
    private readonly StaticServer Server;
    private readonly int Port;
    private readonly List<KeyValuePair<string, byte[]>> Saves = new List<KeyValuePair<string, byte[]>>();

    public StaticServerTests()
    {
        Server = new StaticServer(Root);
        // Records each hand-off as a (name, body) pair, in the order it arrived.
        Server.SaveRequested += delegate(byte[] body, string name) { Saves.Add(new KeyValuePair<string, byte[]>(name, body)); };
        Port = Server.Start(0);
    }

    public void Dispose()
    {
        Server.Stop();
    }

    // Sends the request, ends the sending side when asked, and reads the reply until the server closes.
    private string Exchange(string request, bool end = false)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", Port))
        {
            NetworkStream stream = client.GetStream();
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            if (end)
            {
                // Closing the sending side marks the request as ended, so an incomplete request
                // can be tested without waiting.
                client.Client.Shutdown(SocketShutdown.Send);
            }
            // ReadToEnd returns only when the server closes the connection, so the whole reply is
            // captured.
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }

    private string Save(string name, string body)
    {
        // Content-Length counts characters, which matches the byte count only because these bodies
        // are ASCII.
        return Exchange("POST /save HTTP/1.0\r\nX-Name: " + name + "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
    }

    private static string Body(string reply)
    {
        // The body is everything after the first blank line; for a HEAD reply it is empty.
        return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
    }

    [Fact]
    public void ServesOnlyFilesInsideTheRoot()
    {
        string head = Exchange("HEAD /index.html HTTP/1.0\r\n\r\n");
        Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: text/html", head);
        Assert.Equal("", Body(head));
        Assert.True(File.Exists(Path.Combine(Root, "..", "MarkupHost.exe")));
        // %2e%2e encodes "..". The target file exists one level above the root, yet the request
        // still gets 404.
        Assert.StartsWith("HTTP/1.0 404", Exchange("GET /%2e%2e/MarkupHost.exe HTTP/1.0\r\n\r\n"));
        Assert.StartsWith("HTTP/1.0 404", Exchange("GET /missing.html HTTP/1.0\r\n\r\n"));
        Assert.StartsWith("HTTP/1.0 404", Exchange("DELETE /index.html HTTP/1.0\r\n\r\n"));
        // The request lacks its closing blank line before the sending side ends, so it gets 400.
        Assert.StartsWith("HTTP/1.0 400", Exchange("GET / HTTP/1.0\r\n", true));
    }

    [Fact]
    public void ListsTheInstalledFonts()
    {
        string reply = Exchange("GET /fonts.json HTTP/1.0\r\n\r\n");
        Assert.StartsWith("HTTP/1.0 200 OK\r\nContent-Type: application/json", reply);
        object[] names = new JavaScriptSerializer().Deserialize<object[]>(Body(reply));
        Assert.NotEmpty(names);
        Assert.All(names, name => Assert.IsType<string>(name));
    }

    [Fact]
    public void HandsAnUploadToTheSaveDialog()
    {
        // The encoded name decodes to ../dir/shot. The handler receives only the last part, with
        // .png added.
        Assert.StartsWith("HTTP/1.0 204", Save("..%2Fdir%2Fshot", "PNG bytes"));
        Assert.Equal("shot.png", Saves[0].Key);
        Assert.Equal("PNG bytes", Encoding.UTF8.GetString(Saves[0].Value));
    }

    [Fact]
    public void TakesOneUploadAtATime()
    {
        // The first save stays pending, so the next one gets 409 and never reaches the handler
        // until FinishedSave frees the slot.
        Save("first", "1");
        Assert.StartsWith("HTTP/1.0 409", Save("batch.zip", "2"));
        Server.FinishedSave();
        Assert.StartsWith("HTTP/1.0 204", Save("batch.zip", "3"));
        Assert.Equal("batch.zip", Saves[1].Key);
        Assert.Equal(2, Saves.Count);
    }

    [Fact]
    public void RefusesAnUploadOfUnsureLength()
    {
        Assert.StartsWith("HTTP/1.0 400", Exchange("POST /save HTTP/1.0\r\nContent-Length: 10\r\n\r\nabc", true));
        Assert.Empty(Saves);
        // With a save still pending, a missing or oversized length is answered with 400, not 409.
        Save("pending", "1");
        Assert.StartsWith("HTTP/1.0 400", Exchange("POST /save HTTP/1.0\r\n\r\n"));
        Assert.StartsWith("HTTP/1.0 400", Exchange("POST /save HTTP/1.0\r\nContent-Length: 536870913\r\n\r\n"));
    }
}
