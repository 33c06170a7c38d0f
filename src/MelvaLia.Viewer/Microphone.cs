/*
 * Records mono 16 kHz 16-bit PCM from the default WinMM input device, pipes it through an ffmpeg
 * child process that amplifies, limits and encodes it to AAC in ADTS frames, and copies the
 * encoded bytes to the caller's stream. CaptureAsync runs the capture and send loops at the same
 * time under one linked cancellation source. Both loops run until something throws. Whichever ends
 * first triggers shutdown: the other loop is cancelled, ffmpeg is killed, everything is awaited,
 * and the first error is rethrown. Each loop fails with a TimeoutException after a three-second
 * stall.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace MelvaLia.Viewer;

internal static class Microphone
{
    public static async Task CaptureAsync(Stream destination, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Cancelling this linked source stops both loops without touching the caller's token, so
        // the loops can tell shutdown from their own timers.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // ffmpeg reads raw s16le 16 kHz mono from stdin with minimal probing, boosts the volume
        // eightfold, limits peaks to 0.90, and writes 32 kbps AAC as ADTS, flushing each packet.
        using var encoder = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"))
            {
                Arguments = "-hide_banner -loglevel error -nostdin -probesize 32 -analyzeduration 0 -f s16le "
                          + "-ar 16000 -ac 1 -i pipe:0 -af "
                          + "volume=8,alimiter=limit=0.90:level=false:attack=1:release=50:latency=true "
                          + "-c:a aac -b:a 32k -f adts -flush_packets 1 pipe:1",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        // Каждое соединение создаёт свой кодировщик.
        encoder.Start();
        // Drains stderr so a full pipe cannot stall ffmpeg.
        var diagnostics = encoder.StandardError.BaseStream.CopyToAsync(Stream.Null);
        // Task.Run keeps the synchronous WinMM setup off the caller's thread.
        var input = Task.Run(() => CapturePcmAsync(encoder.StandardInput.BaseStream, stop.Token));
        var output = SendAsync(encoder.StandardOutput.BaseStream, destination, stop.Token);
        Exception? error = null;
        try
        {
            // Both loops only end by throwing, so awaiting the first one normally rethrows its
            // error. If one ever finishes cleanly, the IOException still turns that into a
            // failure.
            var first = await Task.WhenAny(input, output).ConfigureAwait(false);
            await first;
            throw new IOException("Передача голоса неожиданно завершилась.");
        }
        catch (Exception ex)
        {
            // This also captures a caller cancellation, which is rethrown after cleanup.
            error = ex;
        }
        stop.Cancel();
        try
        {
            // Killing closes the pipes so blocked reads and writes return. The catch covers a
            // process that exits between this check and Kill.
            if (!encoder.HasExited)
                encoder.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        // Later faults here come from the shutdown itself, so only the first error is kept.
        try { await Task.WhenAll(input, output).ConfigureAwait(false); } catch { }
        await encoder.WaitForExitAsync().ConfigureAwait(false);
        await diagnostics.ConfigureAwait(false);
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Copies ffmpeg's stdout to the destination chunk by chunk, each as soon as it is read.
    /// </summary>
    private static async Task SendAsync(Stream encoded, Stream destination, CancellationToken token)
    {
        var buffer = new byte[4096];
        while (true)
        {
            // A fresh timer per iteration gives each read, write and flush its own three-second
            // budget.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            stop.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                var count = await encoded.ReadAsync(buffer, stop.Token).ConfigureAwait(false);
                // End of stream means ffmpeg has exited.
                if (count == 0) throw new IOException("Кодировщик микрофона завершил работу.");
                await destination.WriteAsync(buffer.AsMemory(0, count), stop.Token).ConfigureAwait(false);
                await destination.FlushAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { throw new TimeoutException("Передача голоса остановилась более чем на три секунды."); }
        }
    }

    private static async Task CapturePcmAsync(Stream destination, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Uses format tag 1 (PCM). Each 2-byte frame is one sample, so 16000 × 2 = 32000 bytes/s,
        // matching ffmpeg's input options.
        var format = new WaveFormat
        {
            Format = 1,
            Channels = 1,
            SamplesPerSecond = 16_000,
            BytesPerSecond = 32_000,
            BlockAlign = 2,
            BitsPerSample = 16
        };
        // uint.MaxValue selects the wave mapper. With no callback, completion is found by polling
        // header flags.
        Check(waveInOpen(out var wave, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0));
        var size = (uint)Marshal.SizeOf<WaveHeader>();
        var headers = new IntPtr[4];
        var pcm = new IntPtr[4];
        var prepared = new bool[4];
        // 1280 bytes is 640 samples, which is 40 ms at 16 kHz.
        var data = new byte[1280];
        long frames = 0;
        int peak = 0;
        try
        {
            // All four buffers are queued before recording starts. prepared records which headers
            // the finally block must unprepare if a later step throws.
            for (var i = 0; i < headers.Length; i++)
            {
                headers[i] = Marshal.AllocHGlobal((int)size);
                pcm[i] = Marshal.AllocHGlobal(data.Length);
                Marshal.StructureToPtr(new WaveHeader { Data = pcm[i], Length = (uint)data.Length }, headers[i], false);
                Check(waveInPrepareHeader(wave, headers[i], size));
                prepared[i] = true;
                Check(waveInAddBuffer(wave, headers[i], size));
            }
            Check(waveInStart(wave));
            int next = 0;
            while (true)
            {
                var age = Stopwatch.GetTimestamp();
                // Flag bit 1 marks a buffer the driver has filled. It is polled every 5 ms, and
                // the three-second limit restarts for each buffer.
                while ((Marshal.PtrToStructure<WaveHeader>(headers[next]).Flags & 1) == 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (Stopwatch.GetElapsedTime(age) >= TimeSpan.FromSeconds(3))
                        throw new TimeoutException("Микрофон не передал звук за три секунды.");
                    await Task.Delay(5, token).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                var header = Marshal.PtrToStructure<WaveHeader>(headers[next]);
                // Accepts only non-empty lengths that fit the 1280-byte array and hold whole
                // 16-bit samples.
                var count = checked((int)header.Recorded);
                if (count <= 0 || count > data.Length || count % 2 != 0)
                    throw new IOException("Микрофон вернул некорректный буфер PCM.");
                Marshal.Copy(pcm[next], data, 0, count);
                for (int i = 0; i < count; i += 2)
                    peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i, 2))));
                frames += count / 2;
                using var writeStop = CancellationTokenSource.CreateLinkedTokenSource(token);
                writeStop.CancelAfter(3000);
                try
                { await destination.WriteAsync(data.AsMemory(0, count), writeStop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                { throw new TimeoutException("Кодировщик не принимает звук микрофона."); }
                // The buffer is requeued only after its data is copied, because the driver refills
                // pcm[next]. Buffers complete in queue order, so next cycles 0–3.
                Check(waveInAddBuffer(wave, headers[next], size));
                next = (next + 1) % headers.Length;
            }
        }
        finally
        {
            // Reset returns pending buffers to the application, which must happen before they can
            // be unprepared.
            var reset = waveInReset(wave);
            for (int i = 0; i < headers.Length; i++)
            {
                if (prepared[i])
                {
                    var rc = waveInUnprepareHeader(wave, headers[i], size);
                    // If unprepare fails, that header's memory is kept rather than freed under the
                    // driver.
                    if (rc != 0) { reset = rc; continue; }
                }
                if (pcm[i] != IntPtr.Zero) Marshal.FreeHGlobal(pcm[i]);
                if (headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(headers[i]);
            }
            var close = waveInClose(wave);
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelvaLiaViewer", "diagnostics");
                Directory.CreateDirectory(directory);
                // Overwrites the log each run. For example, 160000 samples gives seconds=10.000.
                File.WriteAllText(Path.Combine(directory, "microphone-level.log"),
                    $"{DateTimeOffset.Now:O} samples={frames} peak={peak}/32768 seconds={frames / 16000d:F3}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A reset or unprepare error takes precedence over the close result.
            Check(reset != 0 ? reset : close);
        }
    }

    private static void Check(uint result)
    {
        // WinMM reports success as zero.
        if (result != 0) throw new IOException($"Ошибка микрофона (WinMM {result}).");
    }

    [DllImport("winmm.dll")]
    private static extern uint waveInOpen(out IntPtr handle, uint device, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll")]
    private static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll")]
    private static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
    [DllImport("winmm.dll")]
    private static extern uint waveInClose(IntPtr handle);

    /// <summary>
    /// Pack = 2 gives the 18-byte native layout. ExtraSize stays 0 for PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort Format, Channels;
        public uint SamplesPerSecond, BytesPerSecond;
        public ushort BlockAlign, BitsPerSample, ExtraSize;
    }

    /// <summary>
    /// Pointer-sized fields keep the native layout correct in both 32-bit and 64-bit processes.
    /// </summary>
    private struct WaveHeader
    {
        public IntPtr Data;
        public uint Length, Recorded;
        public UIntPtr User;
        public uint Flags, Loops;
        public IntPtr Next;
        public UIntPtr Reserved;
    }
}
