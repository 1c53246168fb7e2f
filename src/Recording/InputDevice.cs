/*
 * Holds an input device's identifier and display name as an immutable value record.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace IxveLix.Recording;

public sealed record InputDevice(string Id, string Name);
