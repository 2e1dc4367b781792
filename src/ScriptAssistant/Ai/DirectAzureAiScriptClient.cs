/*
 * Sends one slide's content straight to an Azure OpenAI chat-completions deployment and returns
 * the trimmed script text. The constructor captures the endpoint, key and deployment from
 * environment variables. GenerateAsync checks IsConfigured again, builds a system prompt from
 * ScriptOptions and a user prompt from SlideContent, posts both with the key in the api-key
 * header, and reads the first choice's message content. Token counts from a response that reports
 * usage go into the static LastUsage, which all instances share, so the last response parsed wins.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ScriptAssistant.Documents.Ai;

namespace ScriptAssistant.Ai
{
    /// <summary>
    /// SINGLE-USER DEMO transport: call Azure OpenAI chat-completions DIRECTLY from this app using
    /// credentials held only in per-user environment variables. No shared service, no shared key, no
    /// middle tier. Gated by the <c>Ai_UseDirectAzureDemo</c> setting; it requires the
    /// endpoint, key and deployment to be set.
    /// </summary>
    /// <example><code>
    /// // Reads SCRIPTASSIST_AZURE_OPENAI_ENDPOINT / _KEY / _DEPLOYMENT — set per-user, never shared.
    /// if (DirectAzureAiScriptClient.IsConfigured)
    /// {
    ///     var client = new DirectAzureAiScriptClient(); // reads the key from the environment
    ///     string script = await client.GenerateAsync(content, new ScriptOptions());
    /// }
    /// </code></example>
    public sealed class DirectAzureAiScriptClient : IAiScriptClient
    {
        private const string ApiVersion = "2024-10-21"; // pin the stable GA Chat Completions version

        /// <summary>
        /// Static so every instance reuses one connection pool; the 60-second timeout covers each
        /// request, and a timed-out send surfaces as a cancellation exception from SendAsync.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _endpoint;
        private readonly string _key;
        private readonly string _deployment;

        /// <summary>
        /// Builds a client from the per-user environment variables; <c>_DEPLOYMENT</c> names the
        /// Azure OpenAI deployment, and the key is sent in the <c>api-key</c> header.
        /// </summary>
        public DirectAzureAiScriptClient()
        {
            _endpoint = Env("SCRIPTASSIST_AZURE_OPENAI_ENDPOINT")?.TrimEnd('/');
            _key = Env("SCRIPTASSIST_AZURE_OPENAI_KEY");
            _deployment = Env("SCRIPTASSIST_AZURE_OPENAI_DEPLOYMENT");
        }

        /// <summary>
        /// Returns null for an unset variable; IsConfigured treats null, empty and whitespace-only
        /// values alike.
        /// </summary>
        private static string Env(string name) => Environment.GetEnvironmentVariable(name);

        /// <summary>True only when all three of the endpoint, key, and deployment are set.</summary>
        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(Env("SCRIPTASSIST_AZURE_OPENAI_ENDPOINT"))
            && !string.IsNullOrWhiteSpace(Env("SCRIPTASSIST_AZURE_OPENAI_KEY"))
            && !string.IsNullOrWhiteSpace(Env("SCRIPTASSIST_AZURE_OPENAI_DEPLOYMENT"));

        /// <inheritdoc />
        public async Task<string> GenerateAsync(SlideContent content, ScriptOptions opts,
            System.Threading.CancellationToken ct = default)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            // Null options fall back to defaults, so the Tone, Length and FirstPerson reads below
            // cannot hit a null reference.
            opts = opts ?? new ScriptOptions();

            // This reads the environment again rather than the captured fields, so a variable
            // removed after construction makes the call throw here, before any network traffic.
            if (!IsConfigured)
                throw new InvalidOperationException(
                    "Direct Azure OpenAI demo is enabled but the SCRIPTASSIST_AZURE_OPENAI_* environment variables are not set.");

            string url = $"{_endpoint}/openai/deployments/{_deployment}/chat/completions?api-version={ApiVersion}";

            // The anonymous object serializes with its member names as the JSON keys, giving the
            // wire fields messages, temperature and max_tokens; the token cap is 200 for Brief,
            // 700 for Detailed and 400 for any other length.
            object body = new
            {
                messages = new object[]
                {
                    new { role = "system", content = SystemPrompt(opts) },
                    new { role = "user", content = UserPrompt(content, opts) }
                },
                temperature = 0.7,
                max_tokens = opts.Length == ScriptLength.Brief ? 200 : opts.Length == ScriptLength.Detailed ? 700 : 400
            };

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.Add("api-key", _key);
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                using (HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // The body is read before the status check so a failing response's text, cut
                    // to 400 characters, can go into the exception message.
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException($"Azure OpenAI returned {(int)resp.StatusCode}: {Truncate(text, 400)}");

                    using (JsonDocument doc = JsonDocument.Parse(text))
                    {
                        JsonElement root = doc.RootElement;
                        // Usage is recorded before the content is extracted, so token counts are
                        // kept even when a response without choices or message content makes
                        // GetProperty throw on the next line.
                        LogUsage(root, content.Topic);
                        string script = root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
                        return (script ?? "").Trim();
                    }
                }
            }
        }

        /// <summary>The most recent Azure usage: (prompt, completion, total).</summary>
        public static (int Prompt, int Completion, int Total) LastUsage { get; private set; }

        private static string SystemPrompt(ScriptOptions opts)
        {
            // Formal and Energetic get their own wording; any other tone falls through to warm and
            // conversational.
            string tone = opts.Tone == ScriptTone.Formal ? "formal and measured" :
                          opts.Tone == ScriptTone.Energetic ? "energetic and engaging" : "warm and conversational";
            string person = opts.FirstPerson
                ? "first person, as the words the speaker will actually say aloud"
                : "neutral narration";
            return $"You write speaker scripts for presentations. Produce natural spoken language in {person} — not bullet points, not slide text. Keep a {tone} tone. Do not add headings, labels, or stage directions; return only the script the presenter will say.";
        }

        private static string UserPrompt(SlideContent c, ScriptOptions opts)
        {
            string length = opts.Length == ScriptLength.Brief ? "Keep it brief — 2 to 3 sentences."
                : opts.Length == ScriptLength.Detailed ? "Make it detailed — a full spoken paragraph or two."
                : "Use a standard length — about 3 to 5 sentences.";

            var sb = new StringBuilder();
            // Slides with existing notes are sent as an improvement request that includes those
            // notes, and all other slides as a fresh draft.
            sb.AppendLine(c.HasExistingNotes
                ? "Improve the existing speaker script for this slide, keeping its meaning but making it sound natural when spoken aloud."
                : "Draft a speaker script for this slide from its content.");
            sb.AppendLine(length);
            sb.AppendLine();
            // A blank title or body is left out entirely rather than sent as an empty labelled
            // line.
            if (!string.IsNullOrWhiteSpace(c.Title)) sb.AppendLine("Slide title: " + c.Title.Trim());
            if (!string.IsNullOrWhiteSpace(c.BodyText)) sb.AppendLine("Slide content:\n" + c.BodyText.Trim());
            if (c.HasExistingNotes) sb.AppendLine("Existing script to improve:\n" + c.ExistingNotes.Trim());
            return sb.ToString().Trim();
        }

        private static void LogUsage(JsonElement root, string topic)
        {
            // A response without a usage object leaves LastUsage at its previous value; any
            // missing count within it is recorded as 0.
            if (root.TryGetProperty("usage", out JsonElement u))
            {
                int p = u.TryGetProperty("prompt_tokens", out JsonElement pt) ? pt.GetInt32() : 0;
                int c = u.TryGetProperty("completion_tokens", out JsonElement ct) ? ct.GetInt32() : 0;
                int t = u.TryGetProperty("total_tokens", out JsonElement tt) ? tt.GetInt32() : 0;
                LastUsage = (p, c, t);
            }
        }

        /// <summary>
        /// Null or empty input comes back unchanged; a 500-character body becomes its first 400
        /// characters plus an ellipsis, 401 in all.
        /// </summary>
        private static string Truncate(string s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? s : s.Substring(0, n) + "…";
    }

}
