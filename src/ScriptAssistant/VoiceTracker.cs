using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using ScriptAssistant.Properties;
using Whisper.net;

namespace ScriptAssistant
{
    /// <summary>
    /// VoiceSync: follows the presenter's speech through the script's words. Audio comes from the
    /// shared AudioCaptureSource (voice device, channel and sensitivity settings), is cut into
    /// utterances at pauses and turned into words by Whisper; the words move a
    /// <see cref="ScriptWordFollower"/> along the script. PositionChanged is raised on the UI thread.
    /// </summary>
    public sealed class VoiceTracker : IDisposable
    {
        /// <summary>
        /// 16000 samples per second: every sample count below divides by this to give seconds.
        /// </summary>
        private const int SampleRate = 16000;                 // AudioCaptureSource's output rate
        private const int PauseSamples = SampleRate * 35 / 100; // a pause this long ends an utterance
        private const int MaxUtteranceSamples = SampleRate * 3; // long speech is cut every 3 s...
        private const int OverlapSamples = SampleRate / 2;      // ...keeping 0.5 s so a cut word is heard again
        /// <summary>
        /// 0.25 s (4000 samples) of audio up to the last voiced block is needed, or the utterance
        /// is dropped without being recognised.
        /// </summary>
        private const int MinSpeechSamples = SampleRate / 4;
        /// <summary>
        /// 16800 samples (1.05 s); shorter chunks are padded with zeros, which is silence, up to
        /// this length.
        /// </summary>
        private const int MinWhisperSamples = SampleRate + SampleRate / 20; // Whisper skips input under 1 s

        private static readonly object LogLock = new object();

        private static string AppDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScriptAssist");
        public static string LogFolder => Path.Combine(AppDataFolder, "Logs");
        public static string LogFilePath => Path.Combine(LogFolder, "VoiceSync.log");

        /// <summary>Where the Whisper model (a ggml-*.bin file) is looked for: beside the app, then the user's folder.</summary>
        private static string[] ModelFolders => new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Models"),
            Path.Combine(AppDataFolder, "Models")
        };

        public event Action<int> PositionChanged;
        public event Action<string> Failed;

        private readonly ScriptWordFollower _follower;
        private readonly Dispatcher _dispatcher;
        private readonly object _followLock = new object();
        private readonly List<float> _utterance = new List<float>();
        private int _pauseSamples;
        private float _threshold;
        private bool _log;

        private WhisperFactory _factory;
        private WhisperProcessor _processor;
        private AudioCaptureSource _capture;
        private Channel<float[]> _chunks;
        private CancellationTokenSource _cts;
        private Task _worker;

        public VoiceTracker(List<string> words, Dispatcher dispatcher)
        {
            _follower = new ScriptWordFollower(words);
            _dispatcher = dispatcher;
        }

        /// <summary>Sets the last spoken word (-1 = nothing spoken yet).</summary>
        public void ResetTo(int index)
        {
            lock (_followLock) _follower.ResetTo(index);
        }

        public async Task<bool> StartAsync()
        {
            Stop();
            // A previous run may still be finishing a chunk on the processor.
            if (_worker != null) { try { await _worker; } catch { } }
            _log = Settings.Default.VoiceSync_DiagnosticLog;

            string model = FindModel();
            if (model == null)
            {
                Log("start: no speech model in " + string.Join(" or ", ModelFolders));
                Fail("VoiceSync needs a Whisper speech model file (for example ggml-base.en.bin) and none was found.\n\n"
                     + "Put the model file in:\n" + ModelFolders[1]);
                return false;
            }
            try
            {
                // The model is loaded once and kept across Stop and StartAsync, so a model file
                // added later is not picked up while this processor lives.
                if (_processor == null)
                {
                    await Task.Run(() =>
                    {
                        _factory = WhisperFactory.FromPath(model);
                        // English-only models (ggml-*.en.bin) cannot detect the language.
                        string language = Path.GetFileName(model).Contains(".en.", StringComparison.OrdinalIgnoreCase) ? "en" : "auto";
                        _processor = _factory.CreateBuilder().WithLanguage(language).WithNoContext().WithSingleSegment().Build();
                    });
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.Default.Write(ex, "VoiceSync model load");
                Log("start: model " + model + " failed to load: " + ex.Message);
                _factory?.Dispose();
                _factory = null;
                Fail("The speech model could not be loaded (" + Path.GetFileName(model) + "):\n" + ex.Message);
                return false;
            }

            _threshold = ThresholdFor(Settings.Default.VoiceSync_MicSensitivity);
            // Unbounded, so the capture thread never waits; chunks queue up while recognition lags
            // behind. RecogniseLoop is the only reader.
            _chunks = Channel.CreateUnbounded<float[]>(new UnboundedChannelOptions { SingleReader = true });
            _cts = new CancellationTokenSource();
            // Locals, so the worker keeps this run's channel, token and processor even when a
            // later Stop, StartAsync or Dispose replaces the fields.
            var reader = _chunks.Reader;
            var token = _cts.Token;
            var processor = _processor;
            _worker = Task.Run(() => RecogniseLoop(reader, processor, token));
            try
            {
                _capture = new AudioCaptureSource(Settings.Default.Present_VoiceInputDeviceId, Settings.Default.Present_VoiceChannel);
                _capture.SamplesAvailable += OnSamples;
                _capture.Start();
            }
            catch (Exception ex)
            {
                Utilities.Logger.Default.Write(ex, "VoiceSync microphone");
                Log("start: microphone failed: " + ex.Message);
                // Completes the channel and cancels the worker started above.
                Stop();
                Fail("The microphone could not be opened:\n" + ex.Message);
                return false;
            }
            Log($"start: model {model}, device \"{Settings.Default.Present_VoiceInputDeviceId}\", channel {Settings.Default.Present_VoiceChannel}, "
                + $"sensitivity {Settings.Default.VoiceSync_MicSensitivity} (threshold {_threshold:0.0000}), position {_follower.Position}");
            return true;
        }

        public void Stop()
        {
            if (_capture != null)
            {
                // Unsubscribed first, so OnSamples is no longer called from this source.
                _capture.SamplesAvailable -= OnSamples;
                _capture.Dispose();
                _capture = null;
                Log("stop");
            }
            _chunks?.Writer.TryComplete();
            // Cancelling ends the loop at once: chunks still queued are not recognised.
            _cts?.Cancel();
            // Same lock as OnSamples, which runs on the capture thread.
            lock (_utterance)
            {
                _utterance.Clear();
                _pauseSamples = 0;
            }
        }

        public void Dispose()
        {
            Stop();
            var processor = _processor;
            var factory = _factory;
            _processor = null;
            _factory = null;
            // The processor is released once the recogniser has let go of it.
            (_worker ?? Task.CompletedTask).ContinueWith(_ =>
            {
                processor?.Dispose();
                factory?.Dispose();
            });
        }

        private static string FindModel()
        {
            foreach (string folder in ModelFolders)
            {
                if (!Directory.Exists(folder)) continue;
                // The first folder holding a model wins; within it, the first name in
                // case-insensitive order, e.g. ggml-base.en.bin before ggml-small.en.bin.
                string file = Directory.GetFiles(folder, "ggml-*.bin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (file != null) return file;
            }
            return null;
        }

        /// <summary>Speech gate (RMS) for a sensitivity of 0..100: 0 needs loud speech (0.1), 100 takes a whisper (0.002).</summary>
        internal static float ThresholdFor(int sensitivity)
        {
            int s = Math.Max(0, Math.Min(100, sensitivity));
            // Geometric between the two ends: s = 50 gives 0.1 × 0.02^0.5 ≈ 0.0141.
            return (float)(0.1 * Math.Pow(0.02, s / 100.0));
        }

        // Capture thread: gather voiced audio into utterances and hand them to the recogniser.
        private void OnSamples(float[] samples)
        {
            double sum = 0;
            foreach (float f in samples) sum += f * f;
            // A block's RMS against the gate; an empty block counts as silence.
            bool voiced = samples.Length > 0 && Math.Sqrt(sum / samples.Length) >= _threshold;
            lock (_utterance)
            {
                // Silence before the first voiced block is dropped; silence after it is kept and
                // counted, so a long enough pause ends the utterance.
                if (voiced) _pauseSamples = 0;
                else if (_utterance.Count == 0) return;
                else _pauseSamples += samples.Length;
                _utterance.AddRange(samples);

                bool paused = _pauseSamples >= PauseSamples;
                // Send only after a 0.35 s pause (5600 samples) or once 3 s (48000 samples) have
                // gathered.
                if (!paused && _utterance.Count < MaxUtteranceSamples) return;
                // Count minus the trailing silence is the audio up to the last voiced block.
                if (_utterance.Count - _pauseSamples >= MinSpeechSamples)
                {
                    var chunk = _utterance.ToArray();
                    if (chunk.Length < MinWhisperSamples) Array.Resize(ref chunk, MinWhisperSamples);
                    // After Stop the writer is completed and TryWrite drops the chunk.
                    _chunks?.Writer.TryWrite(chunk);
                }
                // On a cut, the last 8000 samples become the start of the next utterance; Count is
                // at least 48000 here, so the range removed is never negative.
                if (paused) _utterance.Clear();
                else _utterance.RemoveRange(0, _utterance.Count - OverlapSamples);
                _pauseSamples = 0;
            }
        }

        // The processor is passed in because Dispose clears the field while this may still run.
        private async Task RecogniseLoop(ChannelReader<float[]> reader, WhisperProcessor processor, CancellationToken token)
        {
            try
            {
                await foreach (float[] chunk in reader.ReadAllAsync(token))
                {
                    var text = new StringBuilder();
                    // Segments are joined with spaces, so words at segment edges stay apart.
                    await foreach (SegmentData segment in processor.ProcessAsync(chunk, token))
                        text.Append(segment.Text).Append(' ');
                    List<string> heard = ScriptWordFollower.WordsOf(text.ToString());
                    if (heard.Count == 0) continue;
                    int before, after;
                    // Position and Follow share one lock, so a ResetTo from the UI thread cannot
                    // fall between them and make before wrong.
                    lock (_followLock)
                    {
                        before = _follower.Position;
                        after = _follower.Follow(heard);
                    }
                    // The length includes padding: a padded chunk logs 1050 ms.
                    Log($"heard \"{text.ToString().Trim()}\" ({chunk.Length * 1000 / SampleRate} ms): word {before} -> {after}");
                    // after is captured by value, so the UI gets this step's position even if
                    // later chunks move on first.
                    if (after != before)
                        _ = _dispatcher.BeginInvoke(new Action(() => PositionChanged?.Invoke(after)));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Utilities.Logger.Default.Write(ex, "VoiceSync recognition");
                Log("recognition failed: " + ex);
                // Stop runs on the UI thread rather than on this worker; Fail there raises Failed
                // directly.
                _ = _dispatcher.BeginInvoke(new Action(() => { Stop(); Fail("Speech recognition stopped:\n" + ex.Message); }));
            }
        }

        private void Fail(string message)
        {
            // Failed is always raised on the dispatcher's thread.
            if (_dispatcher.CheckAccess()) Failed?.Invoke(message);
            else _dispatcher.BeginInvoke(new Action(() => Failed?.Invoke(message)));
        }

        private void Log(string line)
        {
            // _log is read at StartAsync; while it is off, nothing is written.
            if (!_log) return;
            // Write errors are swallowed, so logging never stops tracking.
            try
            {
                // Static lock: every instance appends to the same file.
                lock (LogLock)
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The rule for moving along the script given recognised words. The next script word, or one a
    /// couple of words further (a skipped or misheard word), moves on at once; a longer skip forward
    /// is taken when the following recognised word confirms it. Otherwise three recognised words in
    /// a row that match three script words move there, back or forward: a repeat of words already
    /// spoken stays put, a restart goes back, a skipped passage jumps ahead. Anything else (ad libs,
    /// misrecognitions) is ignored.
    /// </summary>
    internal sealed class ScriptWordFollower
    {
        internal const int FreeSkip = 2;   // words that may be skipped without confirmation
        internal const int LookAhead = 8;  // furthest single-word skip forward (with confirmation)
        internal const int RunLength = 3;  // matching words in a row that confirm a jump
        internal const int JumpRange = 150;

        private readonly List<string> _keys = new List<string>();  // the script's non-empty normalised words
        private readonly List<int> _index = new List<int>();       // their indexes in the script's word list
        private int _pos = -1;                                      // into _keys

        public ScriptWordFollower(IList<string> words)
        {
            for (int i = 0; i < words.Count; i++)
            {
                string key = Normalize(words[i]);
                // Words that normalise to empty (such as "—") are left out: ["Hi", "—", "there"]
                // gives _keys [hi, there] and _index [0, 2].
                if (key.Length == 0) continue;
                _keys.Add(key);
                _index.Add(i);
            }
        }

        /// <summary>Index in the script's word list of the last word spoken; -1 before the first.</summary>
        public int Position => _pos < 0 ? -1 : _index[_pos];

        public void ResetTo(int wordIndex)
        {
            // Moves to the last kept word at or before wordIndex: with the example above,
            // ResetTo(1) gives Position 0, and any index below 0 gives -1.
            _pos = -1;
            while (_pos + 1 < _index.Count && _index[_pos + 1] <= wordIndex) _pos++;
        }

        public int Follow(IList<string> heardWords)
        {
            var heard = heardWords.Select(Normalize).Where(w => w.Length > 0).ToList();
            int k = 0;
            while (k < heard.Count)
            {
                // Each heard word either steps forward, starts a confirmed three-word run, or is
                // ignored.
                int next = FindNear(heard, k);
                if (next >= 0) { _pos = next; k++; continue; }
                int run = FindRun(heard, k);
                // _pos lands on the run's last word, so a repeat that ends at the current word
                // leaves it where it was.
                if (run >= 0) { _pos = run + RunLength - 1; k += RunLength; continue; }
                k++;
            }
            return Position;
        }

        private int FindNear(List<string> heard, int k)
        {
            // The window is keys _pos+1 to _pos+9. Only the first match in it counts: if that
            // match is too far and unconfirmed, later matches are not tried.
            for (int j = _pos + 1; j < _keys.Count && j - _pos - 1 <= LookAhead; j++)
            {
                if (_keys[j] != heard[k]) continue;
                bool confirmed = k + 1 < heard.Count && j + 1 < _keys.Count && _keys[j + 1] == heard[k + 1];
                // From _pos 10, a match at 12 or 13 is taken at once, and one at 14 to 19 only if
                // the next heard word equals the next key. The last heard word of a chunk can
                // never confirm.
                return j - _pos - 1 <= FreeSkip || confirmed ? j : -1;
            }
            return -1;
        }

        /// <summary>Start of the RunLength-word match nearest the current place, or -1.</summary>
        private int FindRun(List<string> heard, int k)
        {
            if (k + RunLength > heard.Count) return -1;
            int from = _pos + 1;
            // Searches outward, trying forward before backward at each distance, so the nearest
            // run wins and ties go forward; at most 150 keys either way.
            for (int d = 0; d <= JumpRange; d++)
            {
                foreach (int j in d == 0 ? new[] { from } : new[] { from + d, from - d })
                {
                    if (j < 0 || j + RunLength > _keys.Count) continue;
                    int m = 0;
                    while (m < RunLength && _keys[j + m] == heard[k + m]) m++;
                    if (m == RunLength) return j;
                }
            }
            return -1;
        }

        /// <summary>Words of a recognised text, without Whisper's non-speech tags ([BLANK_AUDIO], (music), *laughs*).</summary>
        internal static List<string> WordsOf(string recognised)
        {
            // "[BLANK_AUDIO] Hello (music) world" gives Hello and world; an opening mark with no
            // closing one is left in.
            string text = Regex.Replace(recognised ?? "", @"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*", " ");
            // A null separator splits on any whitespace.
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>Lower case letters and digits only, so "Hello," and "hello" match and "don't" matches "dont".</summary>
        internal static string Normalize(string word)
        {
            var sb = new StringBuilder(word?.Length ?? 0);
            // IsLetterOrDigit covers all of Unicode, so accented letters stay; null gives an empty
            // key, which callers skip.
            foreach (char c in word ?? "")
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }
    }
}
