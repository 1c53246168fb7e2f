// Stand-in for the sherpa-onnx .NET binding, which no registry here serves: the members the program calls.
// It works without the ONNX models, whose paths it only checks to exist: the voice activity detector finds speech
// by its loudness in place of Silero VAD, and the diarizer groups the speech found that way by a simple
// per-segment feature in place of pyannote segmentation and speaker embeddings. Everything is deterministic.
namespace SherpaOnnx;

public struct SileroVadModelConfig
{
    public string Model;
    public float Threshold;
    public float MinSilenceDuration;
    public float MinSpeechDuration;
    public float MaxSpeechDuration;
    public int WindowSize;
}

public struct VadModelConfig
{
    public SileroVadModelConfig SileroVad;
    public int SampleRate;
    public int NumThreads;
    public int Debug;

    public VadModelConfig() { SileroVad = new SileroVadModelConfig(); }
}

public class SpeechSegment
{
    public int Start { get; }
    public float[] Samples { get; }

    public SpeechSegment(int start, float[] samples) { Start = start; Samples = samples; }
}

public class VoiceActivityDetector : IDisposable
{
    readonly float threshold;
    readonly int window, minSpeech, minSilence, maxSpeech;
    readonly Queue<SpeechSegment> segments = new();
    // The samples from sample index `offset` on: what a segment open or about to open may still need.
    readonly List<float> audio = [];
    int offset;
    // The next window to look at, where the open segment began (-1: none), the speech heard before one opens,
    // and the silence heard inside one; in samples.
    int at, start = -1, run, silence;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        var c = config.SileroVad;
        if (!File.Exists(c.Model)) throw new FileNotFoundException("VAD model not found", c.Model);
        threshold = c.Threshold;
        window = c.WindowSize;
        minSpeech = (int)(c.MinSpeechDuration * config.SampleRate);
        minSilence = (int)(c.MinSilenceDuration * config.SampleRate);
        maxSpeech = c.MaxSpeechDuration > 0 ? (int)(c.MaxSpeechDuration * config.SampleRate) : int.MaxValue;
    }

    public void AcceptWaveform(float[] samples)
    {
        audio.AddRange(samples);
        for (; at + window <= offset + audio.Count; at += window)
        {
            var speech = Likeness(at) > threshold;
            if (start < 0)
            {
                // A segment opens once speech has lasted the minimum, and begins where that speech began.
                run = speech ? run + window : 0;
                if (speech && run >= minSpeech) (start, silence) = (at + window - run, 0);
            }
            else
            {
                // It closes where a long enough silence began, or is cut at the maximum length; a cut counts as a pause.
                silence = speech ? 0 : silence + window;
                if (silence >= minSilence) Close(at + window - silence);
                else if (at + window - start >= maxSpeech) Close(at + window);
            }
        }
        var keep = start >= 0 ? start : at - run;
        audio.RemoveRange(0, keep - offset);
        offset = keep;
    }

    public bool IsEmpty() => segments.Count == 0;
    public SpeechSegment Front() => segments.Peek();
    public void Pop() => segments.Dequeue();

    /// <summary>Closes a segment still open at the end of the audio.</summary>
    public void Flush()
    {
        if (start >= 0) Close(offset + audio.Count);
    }

    public void Dispose() { }

    void Close(int end)
    {
        segments.Enqueue(new SpeechSegment(start, audio.GetRange(start - offset, end - start).ToArray()));
        (start, run) = (-1, 0);
    }

    // Speech likeness from the window's loudness: -60 dBFS and below is silence (0), -20 dBFS and above certain speech (1).
    float Likeness(int from)
    {
        double sum = 0;
        for (var i = from - offset; i < from - offset + window; i++) sum += audio[i] * audio[i];
        return (float)Math.Clamp((10 * Math.Log10(sum / window + 1e-12) + 60) / 40, 0, 1);
    }
}

public struct OfflineSpeakerSegmentationPyannoteModelConfig
{
    public string Model;
}

public struct OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote;
    public int NumThreads;
}

public struct SpeakerEmbeddingExtractorConfig
{
    public string Model;
    public int NumThreads;
}

public struct FastClusteringConfig
{
    public int NumClusters;
    public float Threshold;
}

public struct OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerSegmentationModelConfig Segmentation;
    public SpeakerEmbeddingExtractorConfig Embedding;
    public FastClusteringConfig Clustering;
    public float MinDurationOn;
    public float MinDurationOff;

    public OfflineSpeakerDiarizationConfig() { }
}

public class OfflineSpeakerDiarizationSegment
{
    public float Start;
    public float End;
    public int Speaker;
}

public delegate int OfflineSpeakerDiarizationProgressCallback(int numProcessedChunks, int numTotalChunks, IntPtr arg);

public class OfflineSpeakerDiarization : IDisposable
{
    readonly OfflineSpeakerDiarizationConfig config;

    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config)
    {
        foreach (var model in new[] { config.Segmentation.Pyannote.Model, config.Embedding.Model })
            if (!File.Exists(model)) throw new FileNotFoundException("diarization model not found", model);
        this.config = config;
    }

    /// <summary>16 kHz samples in; the speech found, in time order, each with its voice.</summary>
    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, OfflineSpeakerDiarizationProgressCallback callback, IntPtr arg)
    {
        // Speech is found as the detector finds it, in pieces no longer than pyannote's 10-second window, so that a
        // change of voice within long speech can still show.
        var vad = new VadModelConfig { SampleRate = 16000 };
        vad.SileroVad = new SileroVadModelConfig
        {
            Model = config.Segmentation.Pyannote.Model, Threshold = 0.5f, WindowSize = 512, MaxSpeechDuration = 10,
            MinSpeechDuration = config.MinDurationOn, MinSilenceDuration = config.MinDurationOff,
        };
        using var detector = new VoiceActivityDetector(vad, 60);
        for (var o = 0; o < samples.Length; o += 512) detector.AcceptWaveform(samples[o..Math.Min(o + 512, samples.Length)]);
        detector.Flush();
        var found = new List<SpeechSegment>();
        for (; !detector.IsEmpty(); detector.Pop()) found.Add(detector.Front());

        // The feature of a segment: the log of its zero crossings per second, which rise with the pitch and
        // brightness of a voice.
        var features = new double[found.Count];
        for (var i = 0; i < found.Count; i++)
        {
            var s = found[i].Samples;
            var crossings = 0;
            for (var j = 1; j < s.Length; j++) if (s[j - 1] < 0 != s[j] < 0) crossings++;
            features[i] = Math.Log(1 + crossings * 16000.0 / s.Length);
            callback(i + 1, found.Count, arg);
        }

        var voices = Cluster(features);
        return [.. found.Select((s, i) => new OfflineSpeakerDiarizationSegment
        {
            Start = s.Start / 16000f, End = (s.Start + s.Samples.Length) / 16000f, Speaker = voices[i],
        })];
    }

    public void Dispose() { }

    // Every segment starts as a voice of its own and the two closest voices merge, until NumClusters are left or, with
    // -1, until the closest two lie further apart than Threshold. On one feature the closest voices are always
    // neighbours in feature order. Voices are numbered in the order they first speak.
    int[] Cluster(double[] features)
    {
        var groups = Enumerable.Range(0, features.Length).OrderBy(i => features[i]).Select(i => new List<int> { i }).ToList();
        double Centre(List<int> g) => g.Average(i => features[i]);
        while (groups.Count > 1)
        {
            var best = 0;
            for (var g = 1; g + 1 < groups.Count; g++)
                if (Centre(groups[g + 1]) - Centre(groups[g]) < Centre(groups[best + 1]) - Centre(groups[best])) best = g;
            if (config.Clustering.NumClusters > 0
                ? groups.Count <= config.Clustering.NumClusters
                : Centre(groups[best + 1]) - Centre(groups[best]) > config.Clustering.Threshold) break;
            groups[best].AddRange(groups[best + 1]);
            groups.RemoveAt(best + 1);
        }
        var voices = new int[features.Length];
        foreach (var (group, voice) in groups.OrderBy(g => g.Min()).Select((g, n) => (g, n)))
            foreach (var i in group) voices[i] = voice;
        return voices;
    }
}
