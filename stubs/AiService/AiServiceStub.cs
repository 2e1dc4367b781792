// Stand-in for the AI services the app calls: the hosted ScriptAssist AI service, an
// organisation's BYOM gateway and Azure OpenAI. It answers OpenAI chat completions on
// 127.0.0.1 with a script made from the slide text in the request; it runs no model.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AiService;

public sealed class AiServiceStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _key;

    /// <summary>Listens on http://127.0.0.1:{port}/ (0 = a free port). With a key, a request must
    /// carry it (Authorization: Bearer, api-key or any other header) or it is refused with 401.</summary>
    public AiServiceStub(int port, string? key)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _key = string.IsNullOrEmpty(key) ? null : key;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Answer(ctx); }
            catch (Exception ex) { Reply(ctx.Response, 500, Error(ex.Message)); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        // OpenAI's route (an OpenAI-compatible base ends in /v1) and Azure OpenAI's deployment route.
        string path = req.Url!.AbsolutePath;
        if (req.HttpMethod != "POST" || (path != "/v1/chat/completions" && !Regex.IsMatch(path, "^/openai/deployments/[^/]+/chat/completions$")))
        {
            Reply(ctx.Response, 404, Error("No such route: " + req.HttpMethod + " " + path));
            return;
        }
        // Accepts the key in any header; the real services read one named header (Authorization or
        // api-key).
        if (_key != null && !req.Headers.AllKeys.Any(h => req.Headers[h] == _key || req.Headers[h] == "Bearer " + _key))
        {
            Reply(ctx.Response, 401, Error("Incorrect API key provided."));
            return;
        }

        string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { Reply(ctx.Response, 400, Error("The request body is not JSON.")); return; }
        if (!root.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
        {
            Reply(ctx.Response, 400, Error("'messages' is required."));
            return;
        }
        string user = messages.EnumerateArray()
            .Where(m => m.TryGetProperty("role", out var r) && r.GetString() == "user")
            .Select(m => m.GetProperty("content").GetString() ?? "").LastOrDefault() ?? "";
        int maxTokens = root.TryGetProperty("max_tokens", out var mt) && mt.TryGetInt32(out int n) ? n : int.MaxValue;

        string script = ScriptFrom(user, maxTokens);
        // Counts space-separated pieces, not model tokens as the real services do.
        int promptTokens = body.Split(' ').Length, completionTokens = script.Split(' ').Length;
        Reply(ctx.Response, 200, new
        {
            id = "chatcmpl-local",
            @object = "chat.completion",
            model = root.TryGetProperty("model", out var model) ? model.GetString() : "stand-in",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = script }, finish_reason = "stop" } },
            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
        });
    }

    /// <summary>
    /// Reads the slide out of the prompt (the labelled title, content and existing-script lines that
    /// the app's prompt builders write) and speaks it: an opener from the title, a sentence per content
    /// line, then the existing script; cut to max_tokens words.
    /// </summary>
    internal static string ScriptFrom(string prompt, int maxTokens)
    {
        string title = "";
        var content = new List<string>();
        var notes = new List<string>();
        List<string>? section = null;
        foreach (string raw in prompt.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.StartsWith("Title:") || line.StartsWith("Slide title:")) { title = line[(line.IndexOf(':') + 1)..].Trim(); section = null; }
            else if (line.StartsWith("Content:") || line.StartsWith("Slide content:")) section = content;
            else if (line.StartsWith("Existing script")) section = notes;
            else if (line == "</slide>") section = null;
            else if (section != null && line.Length > 0) section.Add(line.TrimStart('•', '-', '*', ' ').TrimEnd('.'));
        }

        var sb = new StringBuilder(title.Length > 0 ? $"This slide is about {title}." : "Let me walk you through this slide.");
        foreach (string line in content.Where(l => l.Length > 0))
            sb.Append($" We look at {char.ToLowerInvariant(line[0])}{line[1..]}.");
        if (notes.Count > 0) sb.Append(" In short: ").Append(string.Join(" ", notes)).Append('.');

        string[] words = sb.ToString().Split(' ');
        // Cut at max_tokens words, yet finish_reason stays "stop"; OpenAI reports "length".
        return words.Length <= maxTokens ? sb.ToString() : string.Join(" ", words.Take(maxTokens));
    }

    private static object Error(string message) => new { error = new { message } };

    private static void Reply(HttpListenerResponse resp, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes);
        resp.Close();
    }
}
