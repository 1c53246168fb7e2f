using System.Threading.Channels;
using SherpaOnnx;

namespace IxveLix.Speech;

// Live captions through a voice activity detector: the detector folds every incoming
// sample into a speech stream as it comes (no wall clock involved), and each finished unit
// is recognized and reported. Output lags a moment behind speech.

sealed class LiveCaptions : IAsyncDisposable
{
    readonly Recognizer recognizer;
    readonly List<VoiceActivityDetector> vads = [];
    // Audio can arrive more often than a 512-sample detector window (microphone callbacks
    // bring tens to hundreds of samples), so it's gathered here, windows only being
    // offered at their exact length.
    readonly List<List<float>> pending = [];
    // Finished speech units — (track, offset seconds within the track, mono 16 kHz) — from
    // the capture threads to the worker. Bounded: there should never be a backlog, but if
    // there is, the capture threads must not block, and dropping old is right for a
    // display of what's happening "now".
    readonly Channel<(int track, double start, float[] samples)> queue =
        Channel.CreateBounded<(int, double, float[])>(new BoundedChannelOptions(4)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
    readonly CancellationTokenSource stop = new();
    readonly Task worker;
    readonly object gate = new();

    public LiveCaptions(int tracks, string languages, string prompt, bool gpu)
    {
        Models.Need(Models.Vad);
        recognizer = new Recognizer(languages, prompt, gpu);

        for (int i = 0; i < tracks; i++)
        {
            VadModelConfig config = new();
            config.SileroVad.Model = Models.Vad.ReadyPath;
            config.SileroVad.Threshold = 0.45f;
            // Pauses split on their own, quite quickly — this speed is the point.
            config.SileroVad.MinSilenceDuration = 0.5f;
            config.SileroVad.MinSpeechDuration = 0.3f;
            config.SileroVad.MaxSpeechDuration = 12f;
            config.SileroVad.WindowSize = 512;
            config.SampleRate = 16000;
            config.NumThreads = 1;
            // Each track gets its own detector and carry buffer, so their speech streams never
            // mix.
            vads.Add(new VoiceActivityDetector(config, bufferSizeInSeconds: 30f));
            pending.Add([]);
        }

        worker = Task.Run(WorkAsync);
    }

    public event Action<Caption>? Captioned;

    // Hand over a chunk of one track (0 mine, 1 theirs), mono, at 16 kHz.
    public void Feed(int track, float[] samples)
    {
        // A track index beyond the detectors created is silently ignored.
        if (track >= vads.Count)
        {
            return;
        }

        lock (gate)
        {
            List<float> carry = pending[track];
            carry.AddRange(samples);
            VoiceActivityDetector vad = vads[track];

            int pos = 0;
            // The same buffer is reused for every window in this call.
            float[] window = new float[512];
            while (carry.Count - pos >= 512)
            {
                carry.CopyTo(pos, window, 0, 512);
                vad.AcceptWaveform(window);
                pos += 512;
            }
            // Only whole windows were consumed; the remainder (under 512 samples) stays at the
            // front for the next call.
            carry.RemoveRange(0, pos);

            // Every finished unit is drained while still under the lock, so no other track's feed
            // can interleave with this detector.
            while (!vad.IsEmpty())
            {
                SpeechSegment segment = vad.Front();
                // Start counts samples since this detector began, so dividing by 16000 gives
                // seconds within the track.
                queue.Writer.TryWrite((track, segment.Start / 16000.0, segment.Samples));
                vad.Pop();
            }
        }
    }

    async Task WorkAsync()
    {
        try
        {
            await foreach ((int track, double start, float[] samples) in queue.Reader.ReadAllAsync(stop.Token))
            {
                // Too faint to recognize well; whisper has its own threshold, but a
                // detector window straddling low and high still hands it junk.

                if (Audio.Rms(samples) < 0.0002f)
                {
                    continue;
                }

                float[] normalized = Audio.Normalize(samples, 0.05f, gain: 40f);
                // 17600 samples is 1.1 s at 16 kHz; anything shorter is padded with zeros up to
                // that length.
                if (normalized.Length < 17600)
                {
                    // whisper works in 1.1 s windows; a shorter unit still goes in,
                    // padded with silence to a full window.
                    normalized = [.. normalized, .. new float[17600 - normalized.Length]];
                }
                List<Recognized> results = await recognizer.RecognizeAsync(normalized, null, stop.Token);
                foreach (Recognized result in results)
                {
                    string text = Transcriber.Clean(result.Text);
                    if (text.Length > 0)
                    {
                        // Result offsets are relative to the unit, so adding the unit's start
                        // places the caption on the track's timeline.
                        Captioned?.Invoke(new Caption(track, start + result.Start, result.Language, text));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("live captions", ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first lets ReadAllAsync finish; cancellation then interrupts a
        // recognition in progress.
        queue.Writer.TryComplete();
        stop.Cancel();
        try
        {
            // The worker must be finished before the recognizer it uses is disposed.
            await worker;
        }
        catch
        {
        }
        recognizer.Dispose();
        // Taking the lock waits out any Feed still running on a capture thread before the
        // detectors go.
        lock (gate)
        {
            foreach (VoiceActivityDetector vad in vads)
            {
                vad.Dispose();
            }
        }
        stop.Dispose();
    }
}
