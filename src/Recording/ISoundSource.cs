/*
 * Disposable sound source that raises Samples with float arrays and is driven by Start and Stop.
 */
using System;

namespace IxveLix.Recording;

public interface ISoundSource : IDisposable
{
    event Action<float[]> Samples;
    void Start();
    void Stop();
}
