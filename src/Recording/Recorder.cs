using System.Runtime.InteropServices;
using IxveLix.Speech;
using NAudio.CoreAudioApi;

namespace IxveLix.Recording;

/// <summary>Records a meeting, one track per sound source, appending each track to its .rec file as it comes.</summary>
sealed class Recorder : IDisposable
{
    private const int Rate = 16000;
    private readonly object gate = new();
    private readonly IReadOnlyList<ISoundSource> sources;
    private readonly Action<int, float[]>? feed;
    private readonly string[] paths;
    private readonly FileStream[] files;
    private readonly long[] counts;
    private readonly float[] levels;
    private bool paused, stopped;

    /// <summary>
    /// Starts every source at once: track 0 is the microphone, track 1 the computer's output. Each
    /// recorded chunk also goes to <paramref name="feed"/> (live captions). When a source does not
    /// start, everything is closed, the files are removed and the error is thrown.
    /// </summary>
    public Recorder(string meetingId, IReadOnlyList<ISoundSource> sources, Action<int, float[]>? feed = null)
    {
        this.sources = sources;
        this.feed = feed;
        Directory.CreateDirectory(Library.RecordingFolder(meetingId));
        paths = [.. sources.Select((_, i) => Path.Combine(Library.RecordingFolder(meetingId), $"track{i}.rec"))];
        // Unbuffered: every chunk reaches the file at once, so a crash loses nothing.
        files = [.. paths.Select(p => new FileStream(p, FileMode.Create, FileAccess.Write, FileShare.Read, 0))];
        counts = new long[sources.Count];
        levels = new float[sources.Count];
        try
        {
            for (var i = 0; i < sources.Count; i++)
            {
                var track = i;
                sources[i].Samples += s => Write(track, s);
                sources[i].Start();
            }
        }
        catch
        {
            Dispose();
            DeleteRec(meetingId);
            throw;
        }
    }

    /// <summary>The recorded length, from the samples kept; paused time is not counted.</summary>
    public TimeSpan Elapsed
    {
        get { lock (gate) return TimeSpan.FromSeconds(counts.Max() / (double)Rate); }
    }

    public bool Paused
    {
        get { lock (gate) return paused; }
    }

    /// <summary>The peak of each track's latest chunk, 0..1.</summary>
    public float[] Levels()
    {
        lock (gate) return [.. levels];
    }

    public void Pause(bool pause)
    {
        lock (gate) paused = pause;
    }

    void Write(int track, float[] samples)
    {
        lock (gate)
        {
            levels[track] = Math.Min(1f, samples.Length == 0 ? 0 : samples.Max(x => Math.Abs(x)));
            if (paused || stopped) return;
            files[track].Write(MemoryMarshal.AsBytes(samples.AsSpan()));
            counts[track] += samples.Length;
        }
        feed?.Invoke(track, samples);
    }

    /// <summary>
    /// Stops the sources and returns what each track recorded. The .rec files stay until the audio
    /// is kept (<see cref="DeleteRec"/>). Safe to call again.
    /// </summary>
    public List<AudioTrack> Stop()
    {
        foreach (var s in sources) s.Stop();
        lock (gate)
        {
            stopped = true;
            foreach (var f in files) f.Dispose();
        }
        return [.. paths.Select((p, i) => new AudioTrack(i == 0 ? L.T("ไมโครโฟน") : L.T("เสียงจากคอมพิวเตอร์"), ReadRec(p)))];
    }

    public void Dispose()
    {
        foreach (var s in sources) s.Dispose();
        lock (gate)
        {
            stopped = true;
            foreach (var f in files) f.Dispose();
        }
    }

    /// <summary>The active capture devices of Windows.</summary>
    public static IEnumerable<InputDevice> Microphones()
    {
        using var devices = new MMDeviceEnumerator();
        return [.. devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Select(d => new InputDevice(d.ID, d.FriendlyName))];
    }

    /// <summary>Meetings whose recording was never kept: their track*.rec files are still there.</summary>
    public static IEnumerable<string> Unfinished()
    {
        var root = Path.Combine(Paths.Local, "recordings");
        if (!Directory.Exists(root)) return [];
        return [.. Directory.GetDirectories(root).Where(d => Directory.EnumerateFiles(d, "track*.rec").Any()).Select(d => Path.GetFileName(d))];
    }

    /// <summary>The raw 32-bit float samples of a .rec file; a sample cut short by a crash is left out.</summary>
    public static float[] ReadRec(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, bytes.Length / sizeof(float) * sizeof(float))).ToArray();
    }

    public static void DeleteRec(string meetingId)
    {
        var folder = Library.RecordingFolder(meetingId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
