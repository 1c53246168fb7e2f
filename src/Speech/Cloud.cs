namespace IxveLix.Speech;

/// <summary>Speech-to-text in the cloud: ElevenLabs Scribe and Azure AI Speech.</summary>
static class Cloud
{
    /// <summary>One stretch of one voice, as the service gives it.</summary>
    public sealed record Piece(double Start, double End, int Speaker, string Language, string Text, float Confidence);

    public static string Name(SpeechEngine engine) => throw new NotImplementedException();

    public static Task<List<Piece>> TranscribeAsync(SpeechEngine engine, float[] samples, string languages, int speakers,
                                                    IProgress<double>? progress, CancellationToken ct) => throw new NotImplementedException();
}
