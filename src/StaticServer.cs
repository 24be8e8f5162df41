/*
 * A minimal HTTP/1.0 server on the loopback address serves files from a root folder, a generated
 * JSON list of installed font family names, and accepts one upload at a time through POST /save.
 * Start binds the listener and runs Loop on a pool thread. Loop accepts connections one by one,
 * and Handle parses each request with ReadRequest before dispatching it to ServeFile or
 * ReceiveSave. Every response closes its connection. ReceiveSave raises SaveRequested with the
 * body and a cleaned file name and sets Saving, which keeps refusing further uploads with 409
 * until the host calls FinishedSave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal class StaticServer
{
    /// <summary>
    /// Holds the parsed request line and headers. Body holds only the bytes that arrived in the
    /// same reads as the header, which may be less than the whole body.
    /// </summary>
    private class Request
    {
        public string Method = "";
        public string Path = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body = new byte[0];
    }

    private readonly string RootPath;
    private TcpListener Listener;
    /// <summary>
    /// Marked volatile because Stop writes it from the caller's thread while Loop reads it on the
    /// pool thread.
    /// </summary>
    private volatile bool Stopped;
    /// <summary>
    /// Set when an upload is handed to SaveRequested, and cleared only by FinishedSave or when no
    /// handler is attached.
    /// </summary>
    private bool Saving;
    /// <summary>
    /// Raised on the listener thread after the 204 reply has already been written; the handler is
    /// expected to call FinishedSave once the save completes.
    /// </summary>
    public event Action<byte[], string> SaveRequested;

    public StaticServer(string root)
    {
        RootPath = root;
    }

    /// <summary>
    /// With preferred set to 0 the system picks a free port, so the port actually bound is read
    /// back from LocalEndpoint and returned.
    /// </summary>
    public int Start(int preferred)
    {
        Listener = new TcpListener(IPAddress.Loopback, preferred);
        Listener.Start();
        int port = ((IPEndPoint) Listener.LocalEndpoint).Port;
        ThreadPool.QueueUserWorkItem(delegate { Loop(); });
        return port;
    }

    /// <summary>
    /// Stopping the listener makes a blocked AcceptTcpClient throw, and Loop then sees Stopped and
    /// exits; any error from Stop itself is ignored.
    /// </summary>
    public void Stop()
    {
        Stopped = true;
        try
        {
            Listener.Stop();
        }
        catch
        {
        }
    }

    public void FinishedSave()
    {
        Saving = false;
    }

    /// <summary>
    /// All connections share this one thread, so one slow client holds up the rest for as long as
    /// the 20-second socket timeouts allow. Accept errors while still running are skipped, handler
    /// errors are swallowed, and the client is always closed.
    /// </summary>
    private void Loop()
    {
        while (!Stopped)
        {
            TcpClient client = null;
            try
            {
                client = Listener.AcceptTcpClient();
            }
            catch
            {
                if (Stopped)
                {
                    break;
                }
                continue;
            }

            try
            {
                Handle(client);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    client.Close();
                }
                catch
                {
                }
            }
        }
    }

    private void Handle(TcpClient client)
    {
        client.ReceiveTimeout = 20000;
        client.SendTimeout = 20000;
        NetworkStream stream = client.GetStream();
        Request request = ReadRequest(stream);
        if (request == null)
        {
            WriteResponse(stream, "400 Bad Request", "text/plain", new byte[0]);
            return;
        }

        // HEAD goes through ServeFile and gets the same status and type with an empty body. Any
        // other method, and POST to any path but /save, gets 404.
        if (request.Method == "GET" || request.Method == "HEAD")
        {
            ServeFile(stream, request.Path, request.Method == "HEAD");
        }
        else if (request.Method == "POST" && request.Path == "/save")
        {
            ReceiveSave(stream, request);
        }
        else
        {
            WriteResponse(stream, "404 Not Found", "text/plain", new byte[0]);
        }
    }

    private void ServeFile(NetworkStream stream, string path, bool head)
    {
        if (path == "/fonts.json")
        {
            StringBuilder names = new StringBuilder("[");
            bool first = true;
            foreach (FontFamily family in FontFamily.Families)
            {
                try
                {
                    if (!first)
                    {
                        names.Append(",");
                    }
                    first = false;
                    names.Append("\"");
                    foreach (char c in family.Name)
                    {
                        if (c == '\\' || c == '"' || c < 0x20)
                        {
                            names.Append("\\u").Append(((int) c).ToString("x4"));
                        }
                        else
                        {
                            names.Append(c);
                        }
                    }
                    names.Append("\"");
                }
                finally
                {
                    family.Dispose();
                }
            }
            names.Append("]");
            WriteResponse(stream, "200 OK", "application/json; charset=utf-8", head ? new byte[0] : Encoding.UTF8.GetBytes(names.ToString()));
            return;
        }
        // The query string was already removed in ReadRequest. The remaining path is
        // percent-decoded before the checks, so an encoded "%2e%2e" is caught by the ".." test.
        string relative = path == "/" ? "index.html" : Uri.UnescapeDataString(path.TrimStart('/'));
        if (relative.Length == 0 || relative.Contains("..") || relative.Contains("\\"))
        {
            WriteResponse(stream, "404 Not Found", "text/plain", new byte[0]);
            return;
        }

        // As a second check, the resolved path must start with the root plus a trailing separator.
        // For example, with root C:\app\web, the file C:\app\webx\a.js is rejected because it does
        // not start with C:\app\web\.
        string full = Path.GetFullPath(Path.Combine(RootPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        string root = Path.GetFullPath(RootPath);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        if (!full.StartsWith(root) || !File.Exists(full))
        {
            WriteResponse(stream, "404 Not Found", "text/plain", new byte[0]);
            return;
        }

        // The whole file is loaded into memory, even for HEAD, before the response is written.
        byte[] bytes = File.ReadAllBytes(full);
        WriteResponse(stream, "200 OK", ContentType(full), head ? new byte[0] : bytes);
    }

    private void ReceiveSave(NetworkStream stream, Request request)
    {
        int length;
        // A Content-Length header is required, from 0 up to 512 MiB (536,870,912 bytes). It is
        // checked before the busy state, so a malformed upload gets 400 even during a save.
        if (!request.Headers.ContainsKey("content-length") || !int.TryParse(request.Headers["content-length"], out length) || length < 0 || length > 512 * 1024 * 1024)
        {
            WriteResponse(stream, "400 Bad Request", "text/plain", new byte[0]);
            return;
        }
        // The body is not read before the 409 is sent; it is left unread on the socket, which is
        // then closed.
        if (Saving)
        {
            WriteResponse(stream, "409 Busy", "text/plain", new byte[0]);
            return;
        }

        byte[] body = ReadExact(stream, request.Body, length);
        if (body == null)
        {
            WriteResponse(stream, "400 Bad Request", "text/plain", new byte[0]);
            return;
        }

        Saving = true;
        string encodedName = request.Headers.ContainsKey("x-name") ? request.Headers["x-name"] : "";
        string name = SaveName(encodedName);
        // The client gets 204 before the handler runs, so the reply never waits on the save.
        WriteResponse(stream, "204 No Content", "text/plain", new byte[0]);
        Action<byte[], string> saveRequested = SaveRequested;
        if (saveRequested != null)
        {
            saveRequested(body, name);
        }
        else
        {
            Saving = false;
        }
    }

    /// <summary>
    /// Copies whatever body bytes came with the header, then reads until length is reached,
    /// returning null if the peer closes early. For example, with length 10000 and 3000 bytes
    /// already received, it reads 7000 more; any extra already-received bytes beyond length are
    /// dropped.
    /// </summary>
    private static byte[] ReadExact(NetworkStream stream, byte[] already, int length)
    {
        byte[] body = new byte[length];
        int read = 0;
        if (already != null && already.Length > 0)
        {
            int count = Math.Min(already.Length, length);
            Buffer.BlockCopy(already, 0, body, 0, count);
            read = count;
        }
        while (read < length)
        {
            int n = stream.Read(body, read, length - read);
            if (n <= 0)
            {
                return null;
            }
            read += n;
        }
        return body;
    }

    /// <summary>
    /// Reads 8 KB chunks until a blank line appears or 64 KB is buffered; a header can run up to
    /// 8191 bytes past that limit because the size is checked before each read. The header is
    /// decoded as UTF-8, header names are lowercased, and a repeated header keeps its last value.
    /// </summary>
    private static Request ReadRequest(NetworkStream stream)
    {
        MemoryStream buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        int headerEnd = -1;
        while (buffer.Length < 65536 && headerEnd < 0)
        {
            int read = stream.Read(chunk, 0, chunk.Length);
            if (read <= 0)
            {
                break;
            }
            buffer.Write(chunk, 0, read);
            // GetBuffer returns the underlying array, which can be longer than the data written,
            // so the real length is passed in. The whole buffer is searched again after each
            // chunk.
            headerEnd = IndexOfHeaderEnd(buffer.GetBuffer(), (int) buffer.Length);
        }
        if (headerEnd < 0)
        {
            return null;
        }

        string head = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, headerEnd);
        string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        if (lines.Length == 0)
        {
            return null;
        }
        string[] parts = lines[0].Split(' ');
        if (parts.Length < 2)
        {
            return null;
        }
        Request request = new Request();
        request.Method = parts[0];
        string target = parts[1];
        int query = target.IndexOf('?');
        request.Path = query >= 0 ? target.Substring(0, query) : target;
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0)
            {
                request.Headers[lines[i].Substring(0, colon).Trim().ToLowerInvariant()] = lines[i].Substring(colon + 1).Trim();
            }
        }

        // Skips the four CR LF CR LF bytes that end the header.
        int bodyStart = headerEnd + 4;
        int already = (int) buffer.Length - bodyStart;
        if (already > 0)
        {
            request.Body = new byte[already];
            Buffer.BlockCopy(buffer.GetBuffer(), bodyStart, request.Body, 0, already);
        }
        return request;
    }

    /// <summary>
    /// Returns the index of the first CR of the first CR LF CR LF sequence, or -1 if there is none.
    /// </summary>
    private static int IndexOfHeaderEnd(byte[] data, int length)
    {
        for (int i = 0; i + 3 < length; i++)
        {
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
            {
                return i;
            }
        }
        return -1;
    }

    private static void WriteResponse(NetworkStream stream, string status, string type, byte[] body)
    {
        // Connection: close matches the one-request-per-connection loop, and no-store keeps the
        // browser from caching files or the font list.
        string head = "HTTP/1.0 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        byte[] headBytes = Encoding.ASCII.GetBytes(head);
        stream.Write(headBytes, 0, headBytes.Length);
        if (body.Length > 0)
        {
            stream.Write(body, 0, body.Length);
        }
    }

    /// <summary>
    /// Percent-decodes the name, and a malformed encoding falls back to empty. It keeps only the
    /// last path segment and strips characters that are invalid in file names. It then forces .png
    /// unless the name already ends in .png or .zip. For example, "..%2Fdir%2Fshot" becomes
    /// "../dir/shot", then "shot", then "shot.png".
    /// </summary>
    private static string SaveName(string encoded)
    {
        string raw = "";
        try
        {
            raw = Uri.UnescapeDataString(encoded ?? "");
        }
        catch
        {
            raw = "";
        }
        string name = Path.GetFileName(raw);
        char[] invalid = Path.GetInvalidFileNameChars();
        foreach (char c in invalid)
        {
            name = name.Replace(c.ToString(), "");
        }
        if (string.IsNullOrEmpty(name))
        {
            return "screenshot-marked.png";
        }
        if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            name += ".png";
        }
        return name;
    }

    /// <summary>
    /// Matching is case-insensitive on the extension alone; anything not listed is served as
    /// application/octet-stream.
    /// </summary>
    private static string ContentType(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".html")
        {
            return "text/html; charset=utf-8";
        }
        if (extension == ".css")
        {
            return "text/css; charset=utf-8";
        }
        if (extension == ".js")
        {
            return "text/javascript; charset=utf-8";
        }
        if (extension == ".png")
        {
            return "image/png";
        }
        if (extension == ".jpg" || extension == ".jpeg")
        {
            return "image/jpeg";
        }
        if (extension == ".webp")
        {
            return "image/webp";
        }
        if (extension == ".gif")
        {
            return "image/gif";
        }
        if (extension == ".svg")
        {
            return "image/svg+xml";
        }
        if (extension == ".woff2")
        {
            return "font/woff2";
        }
        return "application/octet-stream";
    }
}
