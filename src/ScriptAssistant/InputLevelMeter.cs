/*
 * Lists audio input devices and captures from one of them, turning each driver buffer into 16 kHz
 * mono float samples. GetInputDevices puts the system default entry first, then active WASAPI
 * capture endpoints, then ASIO driver names, and the chosen entry's Id goes to AudioCaptureSource.
 * Start picks ASIO or WASAPI from the Id prefix. Each driver callback converts samples to floats
 * and hands them to EmitMono, which selects or averages channels, raises Level with the buffer's
 * RMS and raises SamplesAvailable with resampled audio. Subscribe to the events before Start; Stop
 * or Dispose unhooks and releases the device.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace ScriptAssistant
{
    /// <summary>
    /// A selectable input device. Id is a WASAPI endpoint ID or "asio:&lt;driver&gt;".
    /// Empty Id means the system default microphone.
    /// </summary>
    public sealed class AudioDeviceInfo
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Left at 0 for ASIO entries, whose channel count is not queried.
        /// </summary>
        public int Channels;
        public bool IsAsio;

        public override string ToString() => Name;
    }

    public static class AudioDevices
    {
        public static List<AudioDeviceInfo> GetInputDevices()
        {
            var list = new List<AudioDeviceInfo>();
            // Added before any enumeration, so the list is never empty even when both device
            // queries fail.
            list.Add(new AudioDeviceInfo { Id = "", Name = "System default microphone", Channels = 1, IsAsio = false });
            try
            {
                using (var en = new MMDeviceEnumerator())
                {
                    foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    {
                        int ch = 1;
                        // An endpoint whose mix format cannot be read is still listed and treated
                        // as mono.
                        try { ch = d.AudioClient.MixFormat.Channels; } catch { }
                        list.Add(new AudioDeviceInfo { Id = d.ID, Name = d.FriendlyName, Channels = ch, IsAsio = false });
                    }
                }
            }
            catch { }
            // A failure listing ASIO drivers keeps the WASAPI entries already collected.
            try
            {
                foreach (var drv in AsioOut.GetDriverNames())
                    list.Add(new AudioDeviceInfo { Id = "asio:" + drv, Name = drv + "  (ASIO)", Channels = 0, IsAsio = true });
            }
            catch { }
            return list;
        }
    }

    /// <summary>
    /// Shared audio capture for speech and VU meter: WASAPI or ASIO, downmix to
    /// 16 kHz mono float32 so the same path feeds Whisper and the meter.
    /// </summary>
    public sealed class AudioCaptureSource : IDisposable
    {
        public event Action<float[]> SamplesAvailable;
        public event Action<float> Level;

        private const int OutRate = 16000;
        private readonly string _deviceId;
        private readonly int _channel; // 1-based, 1 = Left, 0 = downmix all

        private IWaveIn _wasapi;
        private AsioOut _asio;
        /// <summary>
        /// Fractional read position into the next buffer, kept between callbacks so resampling runs
        /// on without a seam at buffer boundaries.
        /// </summary>
        private double _resamplePos;

        public AudioCaptureSource(string deviceId, int channel)
        {
            _deviceId = deviceId ?? "";
            _channel = channel;
        }

        public void Start()
        {
            // Substring(5) strips the five-character "asio:" prefix, leaving the driver name.
            if (_deviceId.StartsWith("asio:", StringComparison.OrdinalIgnoreCase))
                StartAsio(_deviceId.Substring(5));
            else
                StartWasapi(_deviceId);
        }

        private void StartWasapi(string id)
        {
            WasapiCapture cap;
            if (string.IsNullOrEmpty(id))
            {
                cap = new WasapiCapture();
            }
            else
            {
                using (var en = new MMDeviceEnumerator())
                    cap = new WasapiCapture(en.GetDevice(id));
            }

            cap.DataAvailable += OnWasapiData;
            _wasapi = cap;
            cap.StartRecording();
        }

        private void OnWasapiData(object sender, WaveInEventArgs e)
        {
            try
            {
                var fmt = _wasapi.WaveFormat;
                // A sample here is one channel's value, so for 32-bit float stereo each frame is
                // two 4-byte samples.
                int bytesPerSample = fmt.BitsPerSample / 8;
                if (bytesPerSample == 0) return;
                int samples = e.BytesRecorded / bytesPerSample;
                // Float data is read as is, 32-bit ints are scaled by 2^31 and 16-bit by 2^15 into
                // roughly -1..1, and any other width, such as 24-bit, becomes silence.
                bool isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat;
                var interleaved = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    int off = i * bytesPerSample;
                    if (isFloat)
                        interleaved[i] = BitConverter.ToSingle(e.Buffer, off);
                    else if (bytesPerSample == 4)
                        interleaved[i] = BitConverter.ToInt32(e.Buffer, off) / 2147483648f;
                    else if (bytesPerSample == 2)
                        interleaved[i] = BitConverter.ToInt16(e.Buffer, off) / 32768f;
                    else
                        interleaved[i] = 0f;
                }
                EmitMono(interleaved, fmt.Channels, fmt.SampleRate);
            }
            catch (Exception ex)
            {
                // A bad buffer is logged and dropped instead of propagating out of the driver
                // callback.
                Utilities.Logger.Default.Write(ex, "WASAPI audio callback");
            }
        }

        private void StartAsio(string driver)
        {
            _asio = new AsioOut(driver);
            // Converts the 1-based channel to a 0-based input offset; channel 2 becomes offset 1,
            // and 0 (downmix) opens the first input.
            int ch = _channel >= 1 ? _channel - 1 : 0;
            _asio.InputChannelOffset = ch;
            // Records a single input channel at 48 kHz with no playback source.
            _asio.InitRecordAndPlayback(null, 1, 48000);
            _asio.AudioAvailable += OnAsioData;
            _asio.Play();
        }

        private void OnAsioData(object sender, AsioAudioAvailableEventArgs e)
        {
            try
            {
                var buf = new float[e.SamplesPerBuffer];
                e.GetAsInterleavedSamples(buf);
                // The InputChannelOffset channel is treated as mono at 48 kHz.
                EmitMono(buf, 1, 48000);
            }
            catch (Exception ex)
            {
                Utilities.Logger.Default.Write(ex, "ASIO audio callback");
            }
            finally
            {
                // Set in finally so the driver is told nothing was written to the output buffers
                // even when processing threw.
                e.WrittenToOutputBuffers = false;
            }
        }

        private void EmitMono(float[] interleaved, int channels, int srcRate)
        {
            // Guards the frame division below against zero channels.
            if (channels <= 0) return;
            // A trailing partial frame is dropped: 1001 values over 2 channels give 500 frames.
            int frames = interleaved.Length / channels;
            if (frames <= 0) return;
            var mono = new float[frames];
            // The chosen channel is used only if it exists in this buffer; otherwise channels are
            // averaged. ASIO buffers arrive with one channel, so any ASIO selection yields that
            // channel.
            bool single = _channel >= 1 && _channel <= channels;
            for (int i = 0; i < frames; i++)
            {
                if (single)
                    mono[i] = interleaved[i * channels + (_channel - 1)];
                else
                {
                    float m = 0f;
                    for (int c = 0; c < channels; c++) m += interleaved[i * channels + c];
                    mono[i] = m / channels;
                }
            }

            double sum = 0;
            for (int i = 0; i < mono.Length; i++) sum += mono[i] * mono[i];
            // RMS is taken before resampling, e.g. samples 0.5 and -0.5 give sqrt(0.25) = 0.5.
            float rms = mono.Length > 0 ? (float)Math.Sqrt(sum / mono.Length) : 0f;
            Level?.Invoke(rms);

            var resampled = Resample(mono, srcRate);
            if (resampled.Length > 0) SamplesAvailable?.Invoke(resampled);
        }

        private float[] Resample(float[] src, int srcRate)
        {
            // At 16 kHz the input array is returned unchanged and the carried position is left
            // alone.
            if (srcRate == OutRate || src.Length == 0) return src;
            // At 48 kHz the ratio is 3, so every third sample is taken; at 44.1 kHz it is 2.75625
            // and outputs are interpolated between neighbours.
            double ratio = (double)srcRate / OutRate;
            var outList = new List<float>((int)(src.Length / ratio) + 2);
            while (_resamplePos < src.Length)
            {
                int i = (int)_resamplePos;
                double frac = _resamplePos - i;
                float s0 = src[i];
                // The last sample has no right neighbour in this buffer, so it is held rather than
                // read from the next buffer.
                float s1 = i + 1 < src.Length ? src[i + 1] : src[i];
                outList.Add((float)(s0 + (s1 - s0) * frac));
                _resamplePos += ratio;
            }
            // Turns the position into an offset into the next buffer: with ratio 3 over 480
            // samples, reads land on 0, 3 … 477, the position reaches 480, and the next buffer
            // starts at 0.
            _resamplePos -= src.Length;
            return outList.ToArray();
        }

        public void Stop()
        {
            try
            {
                // Each backend field is cleared after disposal, so a second Stop or Dispose finds
                // nothing to release.
                if (_wasapi != null)
                {
                    _wasapi.DataAvailable -= OnWasapiData;
                    try { _wasapi.StopRecording(); } catch { }
                    _wasapi.Dispose();
                    _wasapi = null;
                }
            }
            catch { }

            try
            {
                if (_asio != null)
                {
                    _asio.AudioAvailable -= OnAsioData;
                    try { _asio.Stop(); } catch { }
                    _asio.Dispose();
                    _asio = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposing does exactly what Stop does.
        /// </summary>
        public void Dispose() => Stop();
    }
}
