using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace IxveLix.Speech;

/// <summary>Sample helpers; all audio here is 16 kHz mono float.</summary>
public static class Audio
{
    private const int Rate = 16000;

    public static float Rms(float[] samples)
    {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        return (float)Math.Sqrt(sum / samples.Length);
    }

    /// <summary>Brings the clip's RMS to <paramref name="level"/>, boosting it at most <paramref name="gain"/> times.</summary>
    public static float[] Normalize(float[] samples, float level = 0.05f, float gain = 10f)
    {
        var rms = Rms(samples);
        if (rms == 0) return samples;
        var k = Math.Min(gain, level / rms);
        return [.. samples.Select(s => Math.Clamp(s * k, -1f, 1f))];
    }

    public static float[] Slice(float[] samples, double startSeconds, double endSeconds)
    {
        var start = (int)Math.Clamp(Math.Round(startSeconds * Rate), 0, samples.Length);
        var end = (int)Math.Clamp(Math.Round(endSeconds * Rate), start, samples.Length);
        return samples[start..end];
    }

    /// <summary>16 kHz mono 16-bit WAV: how a track is kept, played and sent to the cloud services.</summary>
    public static byte[] Wav(float[] samples)
    {
        var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, new WaveFormat(Rate, 16, 1)))
            writer.WriteSamples(samples, 0, samples.Length);
        return stream.ToArray();
    }

    /// <summary>Any audio or video file as 16 kHz mono: WAV through NAudio, other formats through Windows Media Foundation.</summary>
    public static float[] Load(string path)
    {
        var wav = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
        if (!wav) MediaFoundationApi.Startup();
        using WaveStream reader = wav ? new WaveFileReader(path) : new MediaFoundationReader(path);
        var source = reader.ToSampleProvider();
        if (source.WaveFormat.SampleRate != Rate) source = new WdlResamplingSampleProvider(source, Rate);
        var channels = source.WaveFormat.Channels;
        var mono = new List<float>();
        var buffer = new float[Rate * channels];
        for (int n; (n = source.Read(buffer.AsSpan())) > 0;)
            for (var i = 0; i + channels <= n; i += channels)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += buffer[i + c];
                mono.Add(sum / channels);
            }
        return [.. mono];
    }
}
