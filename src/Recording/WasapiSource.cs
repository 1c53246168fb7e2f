using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace IxveLix.Recording;

/// <summary>
/// A Windows audio device through WASAPI: a microphone, or by loopback what the computer plays.
/// Windows converts the audio to 16 kHz mono float in shared mode.
/// </summary>
sealed class WasapiSource : ISoundSource
{
    private readonly string? deviceId;
    private readonly bool loopback;
    private WasapiRecorder? capture;
    private WasapiPlayer? silence;

    private WasapiSource(string? deviceId, bool loopback)
    {
        this.deviceId = deviceId;
        this.loopback = loopback;
    }

    public event Action<float[]>? Samples;

    /// <summary>The microphone with this device id; null is the Windows default.</summary>
    public static WasapiSource Microphone(string? deviceId) => new(deviceId, false);

    /// <summary>The computer's output (the default playback device), by loopback.</summary>
    public static WasapiSource Computer() => new(null, true);

    public void Start()
    {
        using var devices = new MMDeviceEnumerator();
        var device = loopback ? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
            : deviceId != null ? devices.GetDevice(deviceId) : devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        var builder = new WasapiRecorderBuilder().WithDevice(device).WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(16000, 1));
        capture = (loopback ? builder.WithLoopbackCapture() : builder).Build();
        capture.DataAvailable += (buffer, _, _, _) => Samples?.Invoke(MemoryMarshal.Cast<byte, float>(buffer).ToArray());
        capture.StartRecording();
        if (!loopback) return;
        // Loopback hands over nothing while nothing plays, which would leave this track shorter
        // than the microphone's and out of step with it; playing silence keeps it running.
        silence = new WasapiPlayerBuilder().WithDevice(device).Build();
        silence.Init(new SilenceProvider(capture.WaveFormat));
        silence.Play();
    }

    public void Stop()
    {
        capture?.StopRecording();
        silence?.Stop();
    }

    public void Dispose()
    {
        capture?.Dispose();
        silence?.Dispose();
    }
}
