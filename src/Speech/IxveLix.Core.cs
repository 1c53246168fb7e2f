/*
 * Immutable records for audio tracks as float samples, transcription options with defaults, named
 * progress stages, and diarized speaker turns measured in seconds.
 */
namespace IxveLix.Speech;

public sealed record AudioTrack(string Label, float[] Samples);

public sealed record TranscribeOptions(string Languages = "auto", int Speakers = 0, string Prompt = "",
                         bool Gpu = true, SpeechEngine Engine = SpeechEngine.Local);
public readonly record struct Stage(string Name, double Done);

/// <summary>A stretch of one voice, from diarization; seconds.</summary>
public sealed record Turn(double Start, double End, int Speaker);
