using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace IxveLix.Recording;

/// <summary>Plays the saved tracks mixed, and moves to an exact time so a
/// click on a sentence can open the recording at that point.</summary>
internal sealed class Player : IDisposable
{
    private readonly List<WaveStream> readers = new();
    private readonly MixingSampleProvider mixer;
    private readonly List<ISampleProvider> inputs = new();
    private readonly WaveOutEvent output = new();
    public double Seconds { get; }
    public bool Playing => output.PlaybackState == PlaybackState.Playing;

    public Player(IEnumerable<byte[]> tracks)
    {
        MediaFoundationApi.Startup();
        foreach (var t in tracks)
            readers.Add(new StreamMediaFoundationReader(new MemoryStream(t)));
        // At least one track is required, since Position reads the readers.
        if (readers.Count == 0) throw new InvalidOperationException("no audio");

        // Every input is converted to 48 kHz stereo float because the mixer requires one common
        // format.
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        // ReadFully keeps the mixer producing silence after shorter tracks end, so playback runs
        // to the longest track.
        mixer = new MixingSampleProvider(format) { ReadFully = true };
        foreach (var r in readers)
        {
            ISampleProvider p = r.ToSampleProvider();
            if (p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
            if (p.WaveFormat.SampleRate != format.SampleRate)
                p = new WdlResamplingSampleProvider(p, format.SampleRate);
            inputs.Add(p);
            mixer.AddMixerInput(p);
        }
        Seconds = readers.Max(r => r.TotalTime.TotalSeconds);
        output.Init(mixer);
    }

    public double Position
    {
        // Position is read from the furthest track, since a shorter one stops at its end; all
        // readers are moved together when it is set, and the mixer, which drops an input that has
        // ended, takes every track back.
        get => readers.Max(r => r.CurrentTime.TotalSeconds);
        set
        {
            foreach (var r in readers)
                r.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(value, 0, r.TotalTime.TotalSeconds));
            mixer.RemoveAllMixerInputs();
            foreach (var p in inputs) mixer.AddMixerInput(p);
        }
    }

    public void Play() => output.Play();
    public void Pause() => output.Pause();
    public void PlayFrom(double seconds)
    {
        // Start 0.3 s early so the first syllable of the clicked sentence is heard.
        Position = Math.Max(0, seconds - 0.3);
        output.Play();
    }

    public void Dispose()
    {
        output.Dispose();
        foreach (var r in readers) r.Dispose();
    }
}
