// Stand-in for Google Cloud Translation v2 and for the update server, for running the program on
// this machine. It listens on http://127.0.0.1:<port>/ (first argument, default 18080):
// - POST /language/translate/v2 (form or JSON body: key, q (one or many), target, source, format)
//   answers each q marked as translated to the target, e.g. "[en] 你好", with a rough guess of
//   the source language when none is given; without key or target it answers Google's error shape.
// - GET /update/<file> answers that file from the folder given as second argument (404 if missing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StandInServer;

public sealed class Server
{
    private readonly HttpListener _listener = new();
    private readonly string? _updateDirectory;

    public Server(int port, string? updateDirectory)
    {
        _updateDirectory = updateDirectory;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
        string? updateDirectory = args.Length > 1 ? Path.GetFullPath(args[1]) : null;

        var server = new Server(port, updateDirectory);
        server.Start();
        Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ (translation: /language/translate/v2, updates: /update/<file> from {updateDirectory ?? "(none)"})");

        var stopped = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stopped.Set();
        };
        stopped.Wait();
        server.Stop();
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptLoopAsync);
    }

    public void Stop()
    {
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Stop closes the listener, which ends the wait with an exception.
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url!.AbsolutePath;
            // Only POST reaches Translate here; Google's v2 also answers GET with the fields in
            // the query string.
            if (context.Request.HttpMethod == "POST" && path == "/language/translate/v2")
            {
                Translate(context);
            }
            else if (context.Request.HttpMethod == "GET" && path.StartsWith("/update/", StringComparison.Ordinal))
            {
                ServeUpdateFile(context, Uri.UnescapeDataString(path.Substring("/update/".Length)));
            }
            else
            {
                Respond(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            context.Response.Abort();
        }
    }

    /// <summary>
    /// Any non-empty key is accepted, whereas Google rejects a key it does not recognise. The
    /// format field is ignored, while Google treats the text as HTML unless format is text.
    /// </summary>
    private static void Translate(HttpListenerContext context)
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        // Google also takes the fields from the query string, e.g. ?key=...
        var fields = ParseForm(context.Request.Url!.Query.TrimStart('?'));
        bool isJson = context.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true;
        foreach (var field in isJson ? ParseJson(body) : ParseForm(body))
        {
            fields.Add(field);
        }

        string? key = First(fields, "key");
        string? target = First(fields, "target");
        string? source = First(fields, "source");
        if (string.IsNullOrEmpty(key))
        {
            RespondError(context, 403, "The request is missing a valid API key.", "PERMISSION_DENIED");
            return;
        }

        if (string.IsNullOrEmpty(target))
        {
            RespondError(context, 400, "Missing required field target.", "INVALID_ARGUMENT");
            return;
        }

        var translations = fields
            .Where(f => f.Key == "q")
            .Select(f => string.IsNullOrEmpty(source)
                ? (object)new { translatedText = $"[{target}] {f.Value}", detectedSourceLanguage = DetectLanguage(f.Value) }
                : new { translatedText = $"[{target}] {f.Value}" })
            .ToList();

        RespondJson(context, 200, new { data = new { translations } });
    }

    /// <summary>
    /// A rough guess: any Chinese character makes it Chinese, anything else is English.
    /// </summary>
    private static string DetectLanguage(string text)
    {
        return text.Any(c => c >= '\u3400' && c <= '\u9fff') ? "zh-CN" : "en";
    }

    private void ServeUpdateFile(HttpListenerContext context, string fileName)
    {
        // Only names of files directly inside the folder are served.
        string? file = _updateDirectory == null || fileName != Path.GetFileName(fileName)
            ? null
            : Path.Combine(_updateDirectory, fileName);
        if (file == null || !File.Exists(file))
        {
            Respond(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            return;
        }

        string contentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
        Respond(context, 200, contentType, File.ReadAllBytes(file));
    }

    private static List<KeyValuePair<string, string>> ParseForm(string text)
    {
        return text
            .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(new[] { '=' }, 2))
            .Select(parts => new KeyValuePair<string, string>(
                Decode(parts[0]),
                parts.Length > 1 ? Decode(parts[1]) : ""))
            .ToList();
    }

    private static string Decode(string value)
    {
        return Uri.UnescapeDataString(value.Replace('+', ' '));
    }

    /// <summary>
    /// The JSON body of v2: string fields, and q as a string or an array of strings.
    /// </summary>
    private static List<KeyValuePair<string, string>> ParseJson(string body)
    {
        var fields = new List<KeyValuePair<string, string>>();
        using var document = JsonDocument.Parse(body);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                fields.AddRange(property.Value.EnumerateArray().Select(item => new KeyValuePair<string, string>(property.Name, item.GetString() ?? "")));
            }
            else if (property.Value.ValueKind == JsonValueKind.String)
            {
                fields.Add(new KeyValuePair<string, string>(property.Name, property.Value.GetString() ?? ""));
            }
        }

        return fields;
    }

    private static string? First(List<KeyValuePair<string, string>> fields, string name)
    {
        return fields.Where(f => f.Key == name).Select(f => f.Value).FirstOrDefault();
    }

    private static void RespondError(HttpListenerContext context, int code, string message, string status)
    {
        RespondJson(context, code, new
        {
            error = new
            {
                code,
                message,
                errors = new[] { new { message, domain = "global", reason = code == 403 ? "forbidden" : "badRequest" } },
                status
            }
        });
    }

    private static void RespondJson(HttpListenerContext context, int statusCode, object value)
    {
        Respond(context, statusCode, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value));
    }

    private static void Respond(HttpListenerContext context, int statusCode, string contentType, byte[] body)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
