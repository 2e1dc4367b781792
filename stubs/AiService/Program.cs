// Stand-in for the AI services: starts the local chat-completions server (AiServiceStub).
// Usage: dotnet run --project stubs/AiService [-- --port 5077] [--key KEY]; stops on Enter or Ctrl+C.
using AiService;

int port = 5077;
string? key = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--key") key = args[i + 1];
}

using var server = new AiServiceStub(port, key);
Console.WriteLine($"AI service stand-in listening on {server.BaseUrl}" + (key != null ? " (key required)" : ""));
Console.WriteLine($"  BYOM endpoint:  {server.BaseUrl}/v1");
Console.WriteLine($"  SCRIPTASSIST_AI_SERVICE_URL={server.BaseUrl}");
Console.WriteLine($"  SCRIPTASSIST_AZURE_OPENAI_ENDPOINT={server.BaseUrl}");
Console.WriteLine("Press Enter to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
// Without a console (stdin closed) ReadLine returns null at once: then only Ctrl+C stops it.
_ = Task.Run(() => { if (Console.ReadLine() != null) stop.TrySetResult(); });
await stop.Task;
