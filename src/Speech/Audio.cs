namespace IxveLix.Speech;

/// <summary>Sample helpers; all audio here is 16 kHz mono float.</summary>
public static class Audio
{
    public static float Rms(float[] samples) => throw new NotImplementedException();

    public static float[] Normalize(float[] samples, float level = 0.05f, float gain = 10f) => throw new NotImplementedException();

    public static float[] Slice(float[] samples, double startSeconds, double endSeconds) => throw new NotImplementedException();

    public static float[] Load(string path) => throw new NotImplementedException();
}
