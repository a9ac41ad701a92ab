using System.Runtime.InteropServices;

namespace StageCueLive.AudioEngine.Decoding;

/// <summary>
/// A stem's interleaved Float32 samples in native memory, read from its stem cache file, so the
/// audio callback reads them without touching the managed heap. Freed by Dispose.
/// </summary>
public sealed class SampleBuffer : IDisposable
{
    private nint _pointer;

    private SampleBuffer(nint pointer, long length)
    {
        _pointer = pointer;
        Length = length;
    }

    public nint Pointer => _pointer;

    /// <summary>Number of float samples (frames times channels).</summary>
    public long Length { get; }

    /// <summary>Reads a raw little-endian Float32 file (the stem cache format) into native memory.</summary>
    public static unsafe SampleBuffer LoadRawFloat(string path, CancellationToken token)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        long length = file.Length / sizeof(float);
        var buffer = new SampleBuffer(length == 0 ? 0 : (nint)NativeMemory.Alloc((nuint)(length * sizeof(float))), length);
        try
        {
            long done = 0, total = length * sizeof(float);
            while (done < total)
            {
                token.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(1 << 20, total - done);
                int read = file.Read(new Span<byte>((byte*)buffer._pointer + done, chunk));
                if (read == 0) throw new EndOfStreamException($"{path} ended early");
                done += read;
            }
            return buffer;
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
    }

    public unsafe void Dispose()
    {
        var pointer = Interlocked.Exchange(ref _pointer, 0);
        if (pointer != 0) NativeMemory.Free((void*)pointer);
    }
}
