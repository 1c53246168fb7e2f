// Stand-in for the sherpa-onnx .NET binding, which no registry here serves: the members the program calls.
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
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds) => throw new NotImplementedException();
    public void AcceptWaveform(float[] samples) => throw new NotImplementedException();
    public bool IsEmpty() => throw new NotImplementedException();
    public SpeechSegment Front() => throw new NotImplementedException();
    public void Pop() => throw new NotImplementedException();
    public void Flush() => throw new NotImplementedException();
    public void Dispose() { }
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
    public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config) => throw new NotImplementedException();
    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, OfflineSpeakerDiarizationProgressCallback callback, IntPtr arg)
        => throw new NotImplementedException();
    public void Dispose() { }
}
