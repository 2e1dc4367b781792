/*
 * Runs AI script generation end to end against a local AiServiceStub that requires a fixed key.
 * Each test picks which client AiScriptClientFactory.Create returns by changing the signed-in
 * licence, the BYOM config, one setting and environment variables. Each instance gets its own stub
 * on a free port and its own temp folder. Dispose signs out and clears the setting and variables,
 * so the next test starts signed out. Most assertions rest on the stub's fixed wording or on the
 * HTTP status it refuses with; one test swaps in an in-memory transport to inspect the request
 * itself.
 */
using System.Net;
using System.Reflection;
using AiService;
using ScriptAssistant;
using ScriptAssistant.Account;
using ScriptAssistant.Ai;
using ScriptAssistant.Documents;
using ScriptAssistant.Documents.Ai;
using ScriptAssistant.Enterprise;

namespace Program.Tests;

/// <summary>
/// AI script generation, each client as AiScriptClientFactory picks it, against the AI service
/// stand-in. The session, BYOM config, settings and environment are process-wide, so these run in
/// the account tests' collection, never beside them.
/// </summary>
[Collection("AppAccount")]
public class AiTests : IDisposable
{
    const string Key = "byom-test-key";
    static readonly string[] EnvNames = ["SCRIPTASSIST_AZURE_OPENAI_ENDPOINT", "SCRIPTASSIST_AZURE_OPENAI_KEY", "SCRIPTASSIST_AZURE_OPENAI_DEPLOYMENT", "SCRIPTASSIST_AI_SERVICE_URL"];
    /// <summary>
    /// A port of 0 makes the stub pick a free port. Every request must then carry Key in some
    /// header, which SignIn hands to the BYOM config by default.
    /// </summary>
    readonly AiServiceStub _service = new(0, Key);
    readonly string _dir = Directory.CreateTempSubdirectory("ai-tests").FullName;

    public void Dispose()
    {
        _service.Dispose();
        // Passing null clears the licence, the session data and ByomConfig.Current.
        SignIn(null);
        ScriptAssistant.Properties.Settings.Default.Ai_UseDirectAzureDemo = false;
        foreach (string name in EnvNames) Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Signs in with a licence token signed by the account tests' key and verified through
    /// LicenseVerifier's key overload. AuthSession.Use accepts only the app's own key, so the verified licence is put in
    /// place as Use would, and the BYOM config resolved from it as Use does (a policy that is not
    /// present, built directly as the registry loader needs Windows; the API key as the machine
    /// secret file would give it).
    /// </summary>
    static void SignIn(string plan, object byom = null, string apiKey = Key, MachinePolicy policy = null)
    {
        VerifiedLicense license = null;
        AuthSessionData data = null;
        if (plan != null)
        {
            string token = AppAccountTests.Token(plan: plan, byom: byom, aiProvider: byom != null ? "byom" : null);
            license = AppAccountTests.Verified(token);
            data = new AuthSessionData { Email = license.Email, Token = token, Plan = license.Plan, Status = license.Status };
        }
        typeof(AuthSession).GetField("_license", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, license);
        typeof(AuthSession).GetProperty(nameof(AuthSession.Current))!.SetValue(null, data);
        // The last argument sets the resolved config's ApiKey, so a test can pass a key that the
        // stub refuses.
        ByomConfig.Current = license == null ? null : EnterpriseConfig.ResolveByom(policy ?? new MachinePolicy(), license, null, c => c.ApiKey = apiKey);
    }

    /// <summary>
    /// The stub answers only POST /v1/chat/completions or the Azure deployment route. A base ending
    /// in /v1 reaches it, while any other suffix gets a 404.
    /// </summary>
    object Byom(string endpoint = null) => new { endpoint = endpoint ?? _service.BaseUrl + "/v1", protocol = "openai", model = "corp-model", authMethod = "apikey" };

    /// <summary>
    /// Against the stub this gives "This slide is about Quarterly results. We look at revenue up
    /// 10%. We look at costs down.", since each content line is lowercased at its first letter and
    /// ends with a full stop.
    /// </summary>
    static readonly SlideContent Slide = new() { Title = "Quarterly results", BodyText = "Revenue up 10%\nCosts down" };

    [Fact]
    public async Task AScriptWrittenThroughByomForTheFirstOfTwoSlides_LandsInThatSlidesNotes()
    {
        string pptx = Path.Combine(_dir, "deck.pptx");
        ScriptGeneration.GeneratePowerPoint(
        [
            new SlideScript(1, null, new PlainRichText("Sales grew in every region")),
            new SlideScript(2, null, new PlainRichText("Questions"))
        ], pptx);
        PresentationScript script = await MainWindowViewModel.ReadPowerPointScriptAsync(pptx);
        SignIn("Pro", Byom());

        IAiScriptClient client = AiScriptClientFactory.Create();
        Assert.IsType<ByomAiScriptClient>(client);
        await AiSlideScriptWriter.WriteForSlideAsync(script, 0, client, new ScriptOptions());
        Assert.True(script.IsDirty);
        await MainWindowViewModel.SavePowerPointScriptAsync(script);

        PresentationScript reopened = await MainWindowViewModel.ReadPowerPointScriptAsync(pptx);
        string first = reopened.SlideScripts[0].ToString(), second = reopened.SlideScripts[1].ToString();
        // The stub found no title text in this prompt, so it used its fallback opener. It then
        // appended the slide's existing notes after "In short:", with the trailing full stop it
        // adds.
        Assert.Contains("Let me walk you through this slide. In short: Sales grew in every region.", first);
        // Only slide index 0 was rewritten; the second slide's notes must survive the save
        // unchanged.
        Assert.EndsWith("Questions", second.Trim());
    }

    [Fact]
    public async Task TheFactoryPicksDirectAzureThenTheHostedService_EachAnswering()
    {
        SignIn("Pro");
        ScriptAssistant.Properties.Settings.Default.Ai_UseDirectAzureDemo = true;
        // With deployment "demo" the client posts to /openai/deployments/demo/chat/completions,
        // which the stub accepts, and the key variable matches the stub's key.
        Environment.SetEnvironmentVariable("SCRIPTASSIST_AZURE_OPENAI_ENDPOINT", _service.BaseUrl);
        Environment.SetEnvironmentVariable("SCRIPTASSIST_AZURE_OPENAI_KEY", Key);
        Environment.SetEnvironmentVariable("SCRIPTASSIST_AZURE_OPENAI_DEPLOYMENT", "demo");
        IAiScriptClient azure = AiScriptClientFactory.Create();
        Assert.IsType<DirectAzureAiScriptClient>(azure);
        Assert.StartsWith("This slide is about Quarterly results. We look at revenue up 10%.", await azure.GenerateAsync(Slide, new ScriptOptions()));

        // The hosted service takes the account's session token.
        ScriptAssistant.Properties.Settings.Default.Ai_UseDirectAzureDemo = false;
        IAiScriptClient hosted = AiScriptClientFactory.Create();
        Assert.IsType<ScriptAssistApiClient>(hosted);
        await Assert.ThrowsAsync<InvalidOperationException>(() => hosted.GenerateAsync(Slide, new ScriptOptions()));
        // This second stub's key is the session token, so the call succeeds only if the hosted
        // client sends that token. The first stub would answer 401.
        using var service = new AiServiceStub(0, AuthSession.Current.Token);
        Environment.SetEnvironmentVariable("SCRIPTASSIST_AI_SERVICE_URL", service.BaseUrl);
        Assert.Contains("We look at costs down.", await hosted.GenerateAsync(Slide, new ScriptOptions()));
    }

    [Fact]
    public async Task ByomFailsClosed_WithoutProOrWithABrokenPolicy_AndReportsARefusedKeyOrAWrongEndpoint()
    {
        // A Standard plan with a BYOM licence still yields the fail-closed client.
        SignIn("Standard", Byom());
        Assert.IsType<FailClosedAiScriptClient>(AiScriptClientFactory.Create());

        var broken = new MachinePolicy();
        // Status and AiInvalid are set through reflection to fake a loaded but invalid AI policy.
        typeof(MachinePolicy).GetProperty(nameof(MachinePolicy.Status))!.SetValue(broken, PolicyStatus.Loaded);
        typeof(MachinePolicy).GetProperty(nameof(MachinePolicy.AiInvalid))!.SetValue(broken, true);
        SignIn("Pro", Byom(), policy: broken);
        IAiScriptClient closed = AiScriptClientFactory.Create();
        Assert.IsType<FailClosedAiScriptClient>(closed);
        Assert.Contains("IT administrator", (await Assert.ThrowsAsync<InvalidOperationException>(() => closed.GenerateAsync(Slide, new ScriptOptions()))).Message);

        // The stub rejects a key other than Key with 401, which reaches the test as an
        // HttpRequestException carrying that status code.
        SignIn("Pro", Byom(), apiKey: "stolen-key");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => AiScriptClientFactory.Create().GenerateAsync(Slide, new ScriptOptions()));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        // "/v2/chat/completions" matches neither stub route, so the stub returns 404.
        SignIn("Pro", Byom(_service.BaseUrl + "/v2"));
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => AiScriptClientFactory.Create().GenerateAsync(Slide, new ScriptOptions()));
        Assert.Contains("returned 404", missing.Message);
    }

    /// <summary>
    /// Records the request and returns padded text, so the test can check both what the client
    /// sends and that it trims the reply.
    /// </summary>
    sealed class Capture : IChatCompletionTransport
    {
        public ChatRequest Request;
        public Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken ct = default)
        {
            Request = request;
            return Task.FromResult(new ChatResult { Text = "  spoken script \n" });
        }
    }

    [Fact]
    public async Task TheClientPassesTheRolesAndTokenCapOnAndTrimsTheReply()
    {
        var transport = new Capture();
        Assert.Equal("spoken script", await new ByomAiScriptClient(transport).GenerateAsync(Slide, new ScriptOptions { Length = ScriptLength.Detailed }));

        // The token cap follows the chosen length, and the prompt is sent as one system message
        // followed by one user message.
        Assert.Equal(ScriptPromptBuilder.MaxTokensFor(ScriptLength.Detailed), transport.Request.MaxTokens);
        Assert.Equal(["system", "user"], transport.Request.Messages.Select(m => m.Role));
        Assert.Contains("Title: Quarterly results", transport.Request.Messages[1].Content);
    }
}
