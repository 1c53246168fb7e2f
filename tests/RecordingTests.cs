/*
 * Tests the recorder against in-memory sound sources, and the audio helpers against generated
 * signals. TestSource raises Samples only when the test calls Send, and the event runs on the test
 * thread. Because of that, each file size and level can be checked right after a known block. Each
 * source gets a "trackN.rec" file in the meeting's recording folder, and each sample takes 4 bytes
 * in it.
 */
using IxveLix.Recording;
using IxveLix.Speech;
using NAudio.Wave;

namespace IxveLix.Tests;

public class RecordingTests
{
    /// <summary>Stands in for a Windows audio device: hands over whatever the test sends.</summary>
    sealed class TestSource(bool fails = false) : ISoundSource
    {
        public event Action<float[]>? Samples;
        public bool Disposed;
        /// <summary>
        /// The fails flag makes Start throw, to check that the recorder cleans up when a device
        /// will not start.
        /// </summary>
        public void Start() { if (fails) throw new IOException("no device"); }
        public void Stop() { }
        public void Dispose() => Disposed = true;
        public void Send(float[] samples) => Samples?.Invoke(samples);
    }

    /// <summary>
    /// Each value rises by 0.00001 over the previous one, so blocks differ and their peak is known.
    /// </summary>
    static float[] Ramp(int n, float from) => [.. Enumerable.Range(0, n).Select(i => from + i / 100000f)];

    static long Size(string id, int track) => new FileInfo(Path.Combine(Library.RecordingFolder(id), $"track{track}.rec")).Length;

    [Fact]
    public void RecordsOneTrackPerSourceAndDropsPausedSamples()
    {
        var id = Library.NewId();
        TestSource mic = new(), computer = new();
        var fed = new List<(int Track, int Count)>();
        using var recorder = new Recorder(id, [mic, computer], (t, s) => fed.Add((t, s.Length)));

        mic.Send(Ramp(1600, 0.1f));
        computer.Send(Ramp(800, -0.5f));
        // 1600 samples at 4 bytes each make 6400 bytes.
        Assert.Equal(1600 * 4, Size(id, 0));
        Assert.Equal(800 * 4, Size(id, 1));
        // The level is the largest magnitude in the last block. Track 0 peaks at 0.1 + 0.01599 =
        // 0.11599, and track 1's ramp from -0.5 peaks in magnitude at its first sample, 0.5.
        Assert.Equal(0.1f + 1599 / 100000f, recorder.Levels()[0], 5);
        Assert.Equal(0.5f, recorder.Levels()[1], 5);

        recorder.Pause(true);
        mic.Send(Ramp(16000, 0.9f));
        Assert.True(recorder.Paused);
        Assert.Equal(1600 * 4, Size(id, 0));
        // 1600 mic samples at 16 kHz make 0.1 s. The paused block adds nothing, and the 800
        // samples of the second track do not set the time.
        Assert.Equal(0.1, recorder.Elapsed.TotalSeconds, 6);

        recorder.Pause(false);
        mic.Send(Ramp(3200, 0.2f));
        // 1600 + 3200 = 4800 samples, or 0.3 s.
        Assert.Equal(0.3, recorder.Elapsed.TotalSeconds, 6);

        var tracks = recorder.Stop();
        // Samples that arrive after Stop are not kept.
        mic.Send(Ramp(100, 0.3f));
        Assert.Equal([L.T("ไมโครโฟน"), L.T("เสียงจากคอมพิวเตอร์")], tracks.Select(t => t.Label));
        Assert.Equal([.. Ramp(1600, 0.1f), .. Ramp(3200, 0.2f)], tracks[0].Samples);
        Assert.Equal(Ramp(800, -0.5f), tracks[1].Samples);
        // The callback saw neither the paused block nor the one sent after Stop.
        Assert.Equal([(0, 1600), (1, 800), (0, 3200)], fed);
        // Called again on exit, it gives the same tracks.
        Assert.Equal(tracks[0].Samples, recorder.Stop()[0].Samples);
    }

    [Fact]
    public void LeftoverRecordingIsUnfinishedUntilDeleted()
    {
        var id = Library.NewId();
        var mic = new TestSource();
        // A crash: the recorder is never stopped.
        using (var recorder = new Recorder(id, [mic])) mic.Send(Ramp(500, 0.4f));
        Assert.Contains(id, Recorder.Unfinished());

        var path = Path.Combine(Library.RecordingFolder(id), "track0.rec");
        // Half a sample, cut short by the crash, is left out.
        using (var f = new FileStream(path, FileMode.Append)) f.Write([1, 2]);
        Assert.Equal(Ramp(500, 0.4f), Recorder.ReadRec(path));

        Recorder.DeleteRec(id);
        Assert.DoesNotContain(id, Recorder.Unfinished());
        Assert.False(Directory.Exists(Library.RecordingFolder(id)));
    }

    [Fact]
    public void SourceThatDoesNotStartLeavesNothingOpenOrBehind()
    {
        var id = Library.NewId();
        TestSource mic = new(), computer = new(fails: true);
        // The second source fails to start after the first one is already set up.
        Assert.Throws<IOException>(() => new Recorder(id, [mic, computer]));
        Assert.True(mic.Disposed && computer.Disposed);
        Assert.False(Directory.Exists(Library.RecordingFolder(id)));
        Assert.DoesNotContain(id, Recorder.Unfinished());
    }

    [Fact]
    public void LoadsStereoWavAs16kMono()
    {
        var path = Path.Combine(TestData.Root, Guid.NewGuid() + ".wav");
        // Two seconds of 440 Hz stereo at 44.1 kHz, with the left channel at 0.6 and the right at
        // 0.2.
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            for (var i = 0; i < 44100 * 2; i++)
            {
                var v = (float)Math.Sin(2 * Math.PI * 440 * i / 44100);
                writer.WriteSamples([0.6f * v, 0.2f * v], 0, 2);
            }

        var samples = Audio.Load(path);
        // Two seconds at 16 kHz are 32000 samples, and up to 160 may be lost to resampling.
        Assert.InRange(samples.Length, 32000 - 160, 32000);
        // Both channels are mixed: a 0.4 sine has an RMS of 0.4 / √2.
        Assert.Equal(0.4 / Math.Sqrt(2), Audio.Rms(samples[1600..^1600]), 2);
    }

    [Fact]
    public void SlicesBySecondsAndNormalizesWithinGain()
    {
        var ramp = Enumerable.Range(0, 16000).Select(i => (float)i).ToArray();
        // At 16 kHz, 0.25 s is sample 4000 and 0.5 s is sample 8000.
        Assert.Equal(ramp[4000..8000], Audio.Slice(ramp, 0.25, 0.5));
        // Times outside the signal are clamped to its ends.
        Assert.Equal(ramp, Audio.Slice(ramp, -1, 2));
        // An end before the start gives nothing.
        Assert.Empty(Audio.Slice(ramp, 0.5, 0.25));

        // An RMS of 0.01 is raised to 0.05, a factor of 5.
        Assert.All(Audio.Normalize([0.01f, -0.01f]), s => Assert.Equal(0.05f, Math.Abs(s), 5));
        // The boost stops at the gain.
        Assert.Equal([0.01f, -0.01f], Audio.Normalize([0.001f, -0.001f]), (a, b) => Math.Abs(a - b) < 1e-6);
        // Brought to an RMS of 1, the louder sample is held at full scale.
        Assert.Equal([1f, (float)(0.1 / Math.Sqrt(0.13))], Audio.Normalize([0.5f, 0.1f], 1f, gain: 40f), (a, b) => Math.Abs(a - b) < 1e-6);
        // Silence stays silent instead of dividing by a zero RMS.
        Assert.Equal([0f, 0f], Audio.Normalize([0f, 0f]));
    }
}
