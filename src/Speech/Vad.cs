using System.Collections.Generic;
using SherpaOnnx;

namespace IxveLix.Speech;

/// <summary>Silero VAD finds the speech regions in a recording, so that silence in front of the speech
/// doesn't fill Whisper's window; recognise those regions and add the offset back.</summary>
internal static class Vad
{
    public static List<(double Start, double End)> Regions(float[] samples, double maxSeconds = 20)
    {
        Models.Need(Models.Vad);
        var cfg = new VadModelConfig();
        cfg.SileroVad.Model = Models.Vad.ReadyPath!;
        cfg.SileroVad.Threshold = 0.4f;                  // speech likeness, 0–1
        cfg.SileroVad.MinSilenceDuration = 0.4f;        // a pause this long ends a segment
        cfg.SileroVad.MinSpeechDuration = 0.25f;
        // A region longer than this is cut and the cut treated as a pause, so no region exceeds
        // one recognition window.
        cfg.SileroVad.MaxSpeechDuration = (float)maxSeconds; // hard cap, cuts count as pauses → split there, not in a window
        cfg.SileroVad.WindowSize = 512;
        cfg.SampleRate = 16000;
        cfg.NumThreads = 1;
        cfg.Debug = 0;

        // The 60-second buffer only needs to hold speech not yet drained, since it is emptied
        // after every window.
        using var vad = new VoiceActivityDetector(cfg, 60);
        var regions = new List<(double, double)>();
        void Drain()
        {
            while (!vad.IsEmpty())
            {
                var s = vad.Front();
                // Start is a sample index; dividing by the 16 kHz rate gives seconds, e.g. 48000 →
                // 3.0 s.
                double start = s.Start / 16000.0;
                regions.Add((start, start + s.Samples.Length / 16000.0));
                vad.Pop();
            }
        }
        var window = new float[512];
        // Only whole 512-sample windows are fed, so up to 511 trailing samples (about 32 ms) are
        // never examined.
        for (int o = 0; o + 512 <= samples.Length; o += 512)
        {
            Array.Copy(samples, o, window, 0, 512);
            vad.AcceptWaveform(window);
            Drain();
        }
        // Flush closes a region still open at the end of the recording, which the final drain then
        // collects.
        vad.Flush();
        Drain();
        return regions;
    }
}
