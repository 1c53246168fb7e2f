using SherpaOnnx;

namespace IxveLix.Speech;

internal static class Diarizer
{
    /// Who-spoke-when: cluster voices across the whole recording. `speakers = 0` = work out how many;
    /// a hint fixes the cluster count.
    public static List<Turn> Turns(float[] samples, int speakers, IProgress<double>? progress = null)
    {
        // 32000 samples at 16 kHz is two seconds; anything shorter returns an empty list without
        // loading either model.
        if (samples.Length < 16000 * 2) return []; // nothing to tell apart in two seconds
        Models.Need(Models.Segmentation, Models.Embedding);

        var cfg = new OfflineSpeakerDiarizationConfig();
        cfg.Segmentation.Pyannote.Model = Models.Segmentation.ReadyPath!;
        // Segmentation and embedding each get half the cores, at least one thread, so a
        // single-core machine still runs.
        cfg.Segmentation.NumThreads = Math.Max(1, Environment.ProcessorCount / 2);
        cfg.Embedding.Model = Models.Embedding.ReadyPath!;
        cfg.Embedding.NumThreads = Math.Max(1, Environment.ProcessorCount / 2);
        // Any positive hint fixes the cluster count, so a wrong hint forces that many speakers.
        cfg.Clustering.NumClusters = speakers > 0 ? speakers : -1; // -1 = estimate from the data
        cfg.Clustering.Threshold = 0.5f;                            // lower → more, finer-grained speakers
        cfg.MinDurationOn = 0.3f;
        cfg.MinDurationOff = 0.5f;

        using var sd = new OfflineSpeakerDiarization(cfg);
        OfflineSpeakerDiarizationProgressCallback onProgress = (done, total, _) =>
        {
            // A zero total reports 0 rather than dividing by zero; returning 0 lets diarization
            // carry on.
            progress?.Report(total > 0 ? (double)done / total : 0);
            return 0;
        };
        return sd.ProcessWithCallback(samples, onProgress, IntPtr.Zero)
            .Select(s => new Turn(s.Start, s.End, s.Speaker))
            .ToList();
    }
}
