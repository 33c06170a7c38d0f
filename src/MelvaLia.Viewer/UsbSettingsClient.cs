/*
 * Runs a bundled USB helper as a child process in settings mode and trades one JSON request line
 * for one JSON reply line over its redirected streams. SendAsync handles one call at a time,
 * writes the request, and skips output lines until one has the settings prefix. Stderr is drained
 * in the background from the start. Any failure or timeout disposes the client, which closes
 * stdin, kills the process tree and releases the Process once stderr ends.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

// Viewer holds at most one short-lived service process, so no pool is needed.
// One external device owns the camera transaction at a time; either side may
// disconnect the device at any moment, so every operation owns a timeout.
internal sealed class UsbSettingsClient : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Starts in the constructor; Dispose waits for it before disposing the Process.
    /// </summary>
    private readonly Task<string> errors;
    private bool disposed;
    /// <summary>
    /// Allows one request in flight, so a reply line is never read by the wrong caller.
    /// </summary>
    private readonly SemaphoreSlim exchange = new SemaphoreSlim(1, 1);

    public UsbSettingsClient()
    {
        var tool = Path.Combine(AppContext.BaseDirectory, "usb", "MelvaLia.Usb.exe");
        if (!File.Exists(tool)) throw new IOException("В сборке отсутствует модуль настройки USB.");
        var info = new ProcessStartInfo(tool)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // BOM would corrupt the first line of the UTF-8 request stream.
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetDirectoryName(tool)
        };
        info.ArgumentList.Add("--settings");
        process = Process.Start(info) ?? throw new IOException("Не удалось запустить модуль настройки USB.");
        errors = process.StandardError.ReadToEndAsync();
    }

    public async Task<SettingsReply> SendAsync(SettingsRequest request, CancellationToken token)
    {
        await exchange.WaitAsync(token);
        try
        {
            // Checked after taking the semaphore because a failed earlier call may have disposed
            // the client while this one waited.
            ObjectDisposedException.ThrowIf(disposed, this);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 25 seconds cover the write, the flush and the reply; caller cancellation also
            // arrives through this linked source.
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
            await process.StandardInput.FlushAsync(timeout.Token);
            for (string result; ; )
            {
                result = await process.StandardOutput.ReadLineAsync(timeout.Token)
                    ?? throw new IOException("Модуль USB завершился. Подключитесь к регистратору заново.");
                // Unprefixed lines, such as helper log output, are skipped and do not end the
                // wait.
                if (!result.StartsWith("MELVALIA_SETTINGS:", StringComparison.Ordinal)) continue;
                return JsonSerializer.Deserialize<SettingsReply>(result["MELVALIA_SETTINGS:".Length..])
                    ?? throw new IOException("Модуль USB вернул пустой ответ.");
            }
        }
        catch (OperationCanceledException)
        {
            Dispose();
            // Caller cancellation is rethrown as is, and only the timeout becomes an IOException;
            // in both cases the session is already closed.
            if (token.IsCancellationRequested) throw;
            throw new IOException("Регистратор не ответил за 25 секунд. Сеанс закрыт. Результат начатой записи неизвестен; подключитесь и прочитайте настройки заново.");
        }
        catch
        {
            Dispose();
            throw;
        }
        finally { exchange.Release(); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { process.StandardInput.Close(); } catch (InvalidOperationException) { }
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        // The Process is disposed only after the stderr read completes.
        errors.ContinueWith(_ => process.Dispose(), TaskScheduler.Default);
    }
}
