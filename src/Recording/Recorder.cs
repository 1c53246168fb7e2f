using IxveLix.Speech;

namespace IxveLix.Recording;

/// <summary>Records a meeting, one track per sound source, appending each track to its .rec file as it comes.</summary>
sealed class Recorder : IDisposable
{
    public TimeSpan Elapsed => throw new NotImplementedException();
    public bool Paused => throw new NotImplementedException();
    public float[] Levels() => throw new NotImplementedException();
    public void Pause(bool pause) => throw new NotImplementedException();
    public List<AudioTrack> Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();

    public static IEnumerable<InputDevice> Microphones() => throw new NotImplementedException();
    public static IEnumerable<string> Unfinished() => throw new NotImplementedException();
    public static float[] ReadRec(string path) => throw new NotImplementedException();
    public static void DeleteRec(string meetingId) => throw new NotImplementedException();
}
