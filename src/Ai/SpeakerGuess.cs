using IxveLix.Meetings;

namespace IxveLix.Ai;

/// <summary>A guessed name and side for one speaker.</summary>
public sealed record SpeakerGuess(int Speaker, string Name, Side Side);
