/*
 * Plays raw 16-bit mono PCM at 16 kHz from a stream through the Windows waveOut API. PlayAsync
 * reads the stream in 40 ms blocks into a ring of three unmanaged buffers. It hands each buffer to
 * the device once WaitAsync sees the driver has released it. Reads time out after 12 seconds
 * before the first audio and after 3 seconds once audio has arrived. The finally block resets the
 * device, unprepares and frees the buffers, and closes the device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace MelvaLia.Viewer;
internal static class AudioPlayer
{
    [DllImport("winmm.dll")]
    private static extern uint waveOutOpen(out nint handle, uint device, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint waveOutPrepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutWrite(nint handle, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutUnprepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveOutReset(nint handle);
    [DllImport("winmm.dll")]
    private static extern uint waveOutClose(nint handle);
    /// <summary>
    /// Pack = 2 keeps the native 18-byte WAVEFORMATEX layout, with no padding after ExtraSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)] private struct WaveFormat { public ushort Format, Channels; public uint SamplesPerSecond, BytesPerSecond; public ushort BlockAlign, BitsPerSample, ExtraSize; }
    [StructLayout(LayoutKind.Sequential)] private struct WaveHeader { public nint Data; public uint Length, Recorded; public nuint User; public uint Flags, Loops; public nint Next; public nuint Reserved; }
    /// <summary>
    /// Any nonzero WinMM result is an error, and its code goes into the message.
    /// </summary>
    private static void Check(uint result) { if (result != 0) throw new IOException($"Ошибка устройства вывода звука (WinMM {result})."); }
    public static async Task PlayAsync(Stream stream, CancellationToken token, Action<int>? submitted = null)
    {
        token.ThrowIfCancellationRequested();
        // Mono at 16000 samples × 2 bytes gives 32000 bytes per second and a block align of 2.
        var format = new WaveFormat { Format = 1, Channels = 1, SamplesPerSecond = 16000, BytesPerSecond = 32000, BlockAlign = 2, BitsPerSample = 16 };
        // Device uint.MaxValue is the wave mapper, and flags 0 set no callback, so completion is
        // found by polling.
        Check(waveOutOpen(out var handle, uint.MaxValue, ref format, 0, 0, 0));
        var size = (uint)Marshal.SizeOf<WaveHeader>();
        // Each block holds 40 × 16000 / 1000 = 640 samples × 2 bytes = 1280 bytes.
        var headers = new nint[3]; var data = new nint[3]; var prepared = new bool[3]; var bytes = new byte[40 * 16000 / 1000 * sizeof(ushort)];
        try
        {
            for (var i = 0; i < headers.Length; i++) { headers[i] = Marshal.AllocHGlobal((int)size); data[i] = Marshal.AllocHGlobal(bytes.Length); Marshal.StructureToPtr(new WaveHeader { Data = data[i] }, headers[i], false); }
            var index = 0; var receivedAudio = false; int count;
            while (true)
            {
                // The slot's previous block must finish playing before the slot is unprepared and
                // refilled.
                await WaitAsync(headers[index], token).ConfigureAwait(false);
                if (prepared[index]) { Check(waveOutUnprepareHeader(handle, headers[index], size)); prepared[index] = false; }
                count = 0;
                // A fresh linked source per block lets the caller's token still cancel, while the
                // timer covers only this fill.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(receivedAudio ? 3 : 12));
                try
                {
                    while (count < bytes.Length)
                    {
                        var read = await stream.ReadAsync(bytes.AsMemory(count), timeout.Token).ConfigureAwait(false);
                        if (read == 0) break;
                        count += read;
                        if (!receivedAudio)
                        {
                            receivedAudio = true;
                            // Once the first bytes arrive, a stall is reported after 3 seconds
                            // instead of 12.
                            timeout.CancelAfter(TimeSpan.FromSeconds(3));
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Only the timer's cancellation becomes a timeout, and caller cancellation
                    // passes through unchanged.
                    throw new TimeoutException(receivedAudio ? "Звук не поступает более трёх секунд." : "Регистратор не открыл аудиоканал за 12 секунд.");
                }
                token.ThrowIfCancellationRequested();
                // An odd count, such as 1279, means the stream ended inside a sample.
                if (count % 2 != 0) throw new InvalidDataException("Неполный отсчёт PCM в аудиопотоке.");
                // Zero bytes means the stream ended on a block boundary.
                if (count == 0) break;
                Marshal.Copy(bytes, 0, data[index], count);
                // Rewriting the header clears the Flags the driver left from the previous use.
                Marshal.StructureToPtr(new WaveHeader { Data = data[index], Length = (uint)count }, headers[index], false);
                Check(waveOutPrepareHeader(handle, headers[index], size)); prepared[index] = true; Check(waveOutWrite(handle, headers[index], size));
                submitted?.Invoke(count);
                index = (index + 1) % headers.Length;
                // A short block means a read returned 0, so this is the last block.
                if (count < bytes.Length) break;
            }
            // Every queued block must finish playing before the reset in finally.
            foreach (var header in headers) await WaitAsync(header, token).ConfigureAwait(false);
        }
        finally
        {
            var result = waveOutReset(handle);
            // A buffer whose unprepare fails stays unfreed, and its code replaces the reset
            // result.
            for (var i = 0; i < headers.Length; i++) { if (prepared[i]) { var unprepare = waveOutUnprepareHeader(handle, headers[i], size); if (unprepare != 0) { result = unprepare; continue; } } if (data[i] != 0) Marshal.FreeHGlobal(data[i]); if (headers[i] != 0) Marshal.FreeHGlobal(headers[i]); }
            // A reset or unprepare error is reported in preference to a close error.
            var close = waveOutClose(handle); Check(result != 0 ? result : close);
        }
    }
    private static async Task WaitAsync(nint header, CancellationToken token)
    {
        const uint flagInQueue = 16;
        var started = Stopwatch.GetTimestamp();
        // Flag 16 is WHDR_INQUEUE, and it is clear on a header never written, so the first waits
        // return at once.
        while ((Marshal.PtrToStructure<WaveHeader>(header).Flags & flagInQueue) != 0)
        {
            token.ThrowIfCancellationRequested();
            // The wait polls every 5 ms and gives up after 2 seconds.
            if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2)) throw new TimeoutException("Устройство вывода звука не освободило буфер за две секунды.");
            await Task.Delay(5, token).ConfigureAwait(false);
        }
    }
}
