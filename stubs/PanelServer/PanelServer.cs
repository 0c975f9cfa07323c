// Stand-in server: replaces the subscription server (player_api.php, get.php and the stream URLs) and
// the app panel (/config, /report) that DalnoRex talks to, which cannot be had here. It answers from
// the files in stubs/data and stubs/media and listens on 127.0.0.1 only.
using System.Net;
using System.Text;

namespace DalnoRex.Stubs;

public sealed class PanelServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _data, _media;

    public string BaseUrl { get; }

    /// <param name="root">the stubs folder, holding data/ and media/</param>
    public PanelServer(string root, int port)
    {
        _data = Path.Combine(root, "data");
        _media = Path.Combine(root, "media");
        BaseUrl = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        Task.Run(LoopAsync);
    }

    public static void Main(string[] args)
    {
        var root = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");
        using var server = new PanelServer(Path.GetFullPath(root), args.Length > 0 ? int.Parse(args[0]) : 8787);
        Console.WriteLine("Stand-in server at " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() =>
            {
                try { Handle(ctx.Request, ctx.Response); }
                catch (Exception e) { Console.Error.WriteLine(e.Message); }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    /// <summary>Days left for a known user and password, from data/accounts.txt; null otherwise.</summary>
    private int? DaysLeft(string? user, string? pass)
    {
        foreach (var line in File.ReadAllLines(Path.Combine(_data, "accounts.txt")))
        {
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 3 && !f[0].StartsWith("#") && f[0] == user && f[1] == pass) return int.Parse(f[2]);
        }
        return null;
    }

    private void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var path = req.Url!.AbsolutePath;
        var q = req.QueryString;
        var seg = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        if (path == "/player_api.php")
        {
            var days = DaysLeft(q["username"], q["password"]);
            if (days == null) { Send(resp, 200, "application/json", "{\"user_info\":{\"auth\":0}}"); return; }
            long exp = DateTimeOffset.UtcNow.AddDays(days.Value).ToUnixTimeSeconds();
            Send(resp, 200, "application/json",
                "{\"user_info\":{\"auth\":1,\"username\":\"" + q["username"] + "\",\"status\":\"" + (days < 0 ? "Expired" : "Active")
                + "\",\"exp_date\":\"" + exp + "\"},\"server_info\":{\"url\":\"127.0.0.1\",\"port\":\"" + req.Url.Port + "\"}}");
        }
        else if (path == "/get.php")
        {
            if (DaysLeft(q["username"], q["password"]) == null)
            {
                Send(resp, 401, "application/json", "{\"login\":false,\"message\":\"Invalid username or password\"}");
                return;
            }
            var m3u = File.ReadAllText(Path.Combine(_data, "catalogue.m3u"))
                .Replace("{BASE}", BaseUrl).Replace("{USER}", Uri.EscapeDataString(q["username"]!))
                .Replace("{PASS}", Uri.EscapeDataString(q["password"]!)).Replace("{YEAR}", DateTime.Now.Year.ToString())
                .Replace("{LIVE}", q["output"] == "ts" ? "ts" : "m3u8");
            Send(resp, 200, "audio/x-mpegurl", m3u);
        }
        else if (seg.Length == 4 && (seg[0] == "live" || seg[0] == "movie" || seg[0] == "series"))
        {
            if (DaysLeft(seg[1], seg[2]) == null) { Send(resp, 401, "text/plain", "Unauthorized"); return; }
            SendFile(req, resp, Path.Combine(_media, seg[3]));
        }
        else if (seg.Length == 2 && seg[0] == "logos") SendFile(req, resp, Path.Combine(_media, "logos", seg[1]));
        else if (path == "/config") Send(resp, 200, "application/json", File.ReadAllText(Path.Combine(_data, "config.json")));
        else if (path == "/report" && req.HttpMethod == "POST")
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
                File.AppendAllText(Path.Combine(_media, "report.log"), r.ReadToEnd() + "\n");
            resp.StatusCode = 204;
        }
        else Send(resp, 404, "text/plain", "Not found");
    }

    private static void Send(HttpListenerResponse resp, int code, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        resp.StatusCode = code;
        resp.ContentType = type + "; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>A media file, with "Range: bytes=a-b" answered by 206 and the asked bytes.</summary>
    private static void SendFile(HttpListenerRequest req, HttpListenerResponse resp, string file)
    {
        if (Path.GetFileName(file).StartsWith(".") || !File.Exists(file)) { Send(resp, 404, "text/plain", "Not found"); return; }
        using var fs = File.OpenRead(file);
        long len = fs.Length, start = 0, end = len - 1;
        var range = req.Headers["Range"];
        resp.AddHeader("Accept-Ranges", "bytes");
        if (range != null && range.StartsWith("bytes="))
        {
            var r = range.Substring(6).Split(',')[0].Split('-');
            if (r[0].Length == 0) start = Math.Max(0, len - long.Parse(r[1]));
            else
            {
                start = long.Parse(r[0]);
                if (r[1].Length > 0) end = Math.Min(end, long.Parse(r[1]));
            }
            if (start >= len || start > end)
            {
                resp.AddHeader("Content-Range", "bytes */" + len);
                Send(resp, 416, "text/plain", "Range not satisfiable");
                return;
            }
            resp.StatusCode = 206;
            resp.AddHeader("Content-Range", $"bytes {start}-{end}/{len}");
        }
        resp.ContentType = Path.GetExtension(file) switch
        {
            ".ts" => "video/mp2t", ".m3u8" => "application/vnd.apple.mpegurl", ".mp4" => "video/mp4",
            ".mkv" => "video/x-matroska", ".png" => "image/png", _ => "application/octet-stream"
        };
        resp.ContentLength64 = end - start + 1;
        fs.Position = start;
        var buf = new byte[64 * 1024];
        for (long left = end - start + 1; left > 0;)
        {
            int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            if (n <= 0) break;
            resp.OutputStream.Write(buf, 0, n);
            left -= n;
        }
    }
}
