/*
 * Runs a local server executable as a child process bound to a chosen LAN IPv4 address, and talks
 * to it over HTTP on loopback port 8310 using a random API key created at each launch. StartAsync
 * checks the host, launches the process with the key in its environment, drains its output into a
 * bounded log tail, and polls /health until the server answers or 12 seconds pass. StopAsync asks
 * for /shutdown and then kills the process. The lifecycle semaphore serializes start and stop
 * around the shared process field. The other methods wrap REST calls for groups, alarms, devices,
 * frames, audio playback and microphone upload, and they depend on the key header that StartAsync
 * sets.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Linq;
using System.IO.Pipes;
using SkiaSharp;
using System.Security.Cryptography;

namespace MelvaLia.Viewer;

public sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// The proxy is disabled so loopback requests go out directly. The 3-second timeout covers each
    /// call made on this client. The 8 MiB limit caps any body that is fully buffered, such as a
    /// frame or a JSON document.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:8310"), Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 8 * 1024 * 1024 };
    /// <summary>
    /// Allows one start or stop at a time and guards assignment of the process field.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object logLock = new();
    /// <summary>
    /// Holds the last 2048 characters of stdout and stderr combined. It is read through LastLog
    /// under logLock.
    /// </summary>
    private string logTail = "";
    private Process? process;
    /// <summary>
    /// True both before any start and after Kill has cleared the field.
    /// </summary>
    public bool HasExited => process is null || process.HasExited;
    public string LastLog { get { lock (logLock) return logTail; } }

    public static bool IsUsableIPv4(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4 || !IPAddress.TryParse(value, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(address)) return false;
        var first = address.GetAddressBytes()[0];
        return first > 0 && first < 224 && !address.Equals(IPAddress.Broadcast);
    }

    /// <summary>
    /// Keeps only Ethernet and Wi-Fi interfaces that are up and have a usable IPv4 gateway. It
    /// returns their usable unicast IPv4 addresses with duplicates removed.
    /// </summary>
    public static string[] LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
        .Where(n => n.GetIPProperties().GatewayAddresses.Any(g => IsUsableIPv4(g.Address.ToString())))
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address.ToString())
        .Where(IsUsableIPv4)
        .Distinct().ToArray();

    public async Task StartAsync(string host, CancellationToken token)
    {
        // The host must still be one of the current LAN addresses. This check runs before the
        // semaphore is taken.
        if (!IsUsableIPv4(host) || !LocalAddresses().Contains(host)) throw new InvalidOperationException("Адрес локальной сети больше недоступен.");
        await lifecycle.WaitAsync(token);
        // The semaphore is released by hand here because the try/finally starts below. Because of
        // that, a second start fails without reaching the catch that would kill the running
        // process.
        if (process is not null) { lifecycle.Release(); throw new InvalidOperationException("Сервер уже запущен."); }
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "melvalia-server.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Рядом с приложением отсутствует melvalia-server.exe.");
            var ffmpeg = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardError = true, RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // The API port must match the client's BaseAddress port of 8310. If no ffmpeg.exe sits
            // beside the app, the bare name is passed instead.
            foreach (var argument in new[] { "--host", host, "--ffmpeg", File.Exists(ffmpeg) ? ffmpeg : "ffmpeg", "--control-port", "6608", "--media-port", "6603", "--api-port", "8310" })
                info.ArgumentList.Add(argument);
            // 32 random bytes become 64 hex characters. The key is passed through the environment,
            // and the header is removed before it is added so a restart never sends two key
            // values.
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            info.Environment["MELVALIA_API_KEY"] = key;
            client.DefaultRequestHeaders.Remove("X-API-Key");
            client.DefaultRequestHeaders.Add("X-API-Key", key);
            // Clears the tail so that LastLog in failure messages shows only this launch.
            lock (logLock) logTail = "";
            process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить сервер.");
            // Started without awaiting. Redirected pipes have to be read continuously, or the
            // child can block once a pipe buffer fills.
            _ = DrainAsync(process.StandardOutput);
            _ = DrainAsync(process.StandardError);
            // The readiness deadline is 12 seconds, or sooner if the caller cancels. Each probe
            // inside it is still bound by the client's 3-second timeout.
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(token);
            ready.CancelAfter(TimeSpan.FromSeconds(12));
            while (true)
            {
                ready.Token.ThrowIfCancellationRequested();
                if (process.HasExited) throw new InvalidOperationException("Сервер завершился. " + LastLog);
                try
                {
                    using var response = await client.GetAsync("/health", ready.Token);
                    response.EnsureSuccessStatusCode();
                    // A healthy reply is accepted only if the child is still running.
                    if (process.HasExited) throw new InvalidOperationException("Сервер завершился. " + LastLog);
                    return;
                }
                catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException && !ready.Token.IsCancellationRequested)
                {
                    // Connection errors and client-timeout cancellations lead to a retry 200 ms
                    // later. Once the readiness token is cancelled, the exception passes to the
                    // outer catch instead.
                    await Task.Delay(200, ready.Token);
                }
            }
        }
        catch
        {
            // Every failure, cancellation included, kills the child and clears the field, so a
            // later StartAsync can proceed.
            Kill();
            throw;
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Reads 1024-character chunks until the stream ends or the reader is disposed. For each chunk
    /// it updates the in-memory tail, overwrites server-tail.log and appends to server-session.log,
    /// all inside the log lock. Write errors are ignored so logging never stops the drain.
    /// </summary>
    private async Task DrainAsync(StreamReader reader)
    {
        var buffer = new char[1024];
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer)) > 0)
                lock (logLock)
                {
                    logTail += new string(buffer, 0, read);
                    // For example, a 2000-character tail plus a 100-character read makes 2100
                    // characters, and the last 2048 are kept.
                    if (logTail.Length > 2048) logTail = logTail[^2048..];
                    try
                    {
                        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaLiaViewer", "diagnostics");
                        Directory.CreateDirectory(directory);
                        File.WriteAllText(Path.Combine(directory, "server-tail.log"), logTail);
                        var persistent = Path.Combine(directory, "server-session.log");
                        // Once the session log passes 1,048,576 bytes it is moved to ".previous",
                        // replacing any earlier copy. The size is checked before the append, so
                        // the file can exceed the limit by one chunk.
                        if (File.Exists(persistent) && new FileInfo(persistent).Length > 1_048_576) File.Move(persistent, persistent + ".previous", true);
                        File.AppendAllText(persistent, new string(buffer, 0, read));
                    }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A null JSON body becomes an IOException. The alarm and device lists below return an empty
    /// array instead.
    /// </summary>
    public async Task<GroupConfig> GroupsAsync(CancellationToken token) => await client.GetFromJsonAsync<GroupConfig>("/api/groups", token) ?? throw new IOException("Сервер не вернул группы");

    public async Task<AlarmInfo[]> AlarmsAsync(CancellationToken token) => await client.GetFromJsonAsync<AlarmInfo[]>("/api/alarms", token) ?? [];

    public async Task MarkAlarmReadAsync(string id, CancellationToken token)
    {
        // Escaping keeps the id inside a single path segment.
        using var response = await client.PostAsync("/api/alarms/" + Uri.EscapeDataString(id) + "/read", null, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task SaveGroupsAsync(GroupConfig groups, CancellationToken token)
    {
        using var response = await client.PutAsJsonAsync("/api/groups", groups, token);
        // The server's error body becomes the exception message.
        if (!response.IsSuccessStatusCode) throw new IOException(await response.Content.ReadAsStringAsync(token));
    }

    public async Task PlayGroupsAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/group-audio");
        // Reading headers only lets playback begin while the PCM body is still streaming.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType != "audio/pcm") throw new IOException("Неверный формат звука группы");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        await AudioPlayer.PlayAsync(stream, token, null);
    }

    public async Task<DeviceInfo[]> DevicesAsync(CancellationToken token) => await client.GetFromJsonAsync<DeviceInfo[]>("/api/devices", token) ?? [];

    public async Task SetStreamingAsync(string id, bool enabled, CancellationToken token)
    {
        using var response = await client.PostAsync("/api/devices/" + Uri.EscapeDataString(id) + (enabled ? "/start" : "/stop"), null, token);
        response.EnsureSuccessStatusCode();
    }
    public async Task SetRecordingAsync(string id, bool enabled, CancellationToken token)
    {
        // Uses the Videos folder, or UserProfile\Videos if that resolves to an empty string. The
        // "MelvaLia Viewer" subfolder under it is sent as JSON only when recording starts.
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(videos)) videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
        using var response = enabled
            ? await client.PostAsJsonAsync("/api/devices/" + Uri.EscapeDataString(id) + "/record-start", new { folder = Path.Combine(videos, "MelvaLia Viewer") }, token)
            : await client.PostAsync("/api/devices/" + Uri.EscapeDataString(id) + "/record-stop", null, token);
        if (!response.IsSuccessStatusCode) throw new IOException(await response.Content.ReadAsStringAsync(token));
    }

    public async Task RejectCallAsync(string id, string session, CancellationToken token)
    {
        using var response = await client.PostAsync("/api/devices/" + Uri.EscapeDataString(id) + "/call-reject?session=" + Uri.EscapeDataString(session), null, token);
        response.EnsureSuccessStatusCode();
    }

    public Task PlayAudioAsync(string id, CancellationToken token) => PlayAudioAsync(id, token, null, null);

    /// <summary>
    /// The ready callback fires at most once. The Interlocked exchange from 0 to 1 lets only the
    /// first AudioPlayer callback invoke it.
    /// </summary>
    public async Task PlayAudioAsync(string id, CancellationToken token, string? session, Action? ready = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/devices/" + Uri.EscapeDataString(id) + "/audio" + (session is null ? "" : "?session=" + Uri.EscapeDataString(session)));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType != "audio/pcm") throw new InvalidDataException("Сервер вернул неподдерживаемый формат звука.");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var notified = 0;
        await AudioPlayer.PlayAsync(stream, token, _ => { if (Interlocked.Exchange(ref notified, 1) == 0) ready?.Invoke(); });
    }

    public Task TalkAsync(string id, CancellationToken token) => TalkAsync(id, token, null);

    public async Task TalkAsync(string id, CancellationToken token, string? session)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A separate client is used because the request body streams for the whole time the user
        // talks. Without a session the total limit is 65 seconds; a call session has no limit.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = client.BaseAddress, Timeout = session is null ? TimeSpan.FromSeconds(65) : Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/devices/" + Uri.EscapeDataString(id) + (session is null ? "/talk" : "/call-talk") + (session is null ? "" : "?session=" + Uri.EscapeDataString(session)));
        // Copies the key set by StartAsync. GetValues throws if no start has ever added it.
        request.Headers.Add("X-API-Key", client.DefaultRequestHeaders.GetValues("X-API-Key"));
        // The body captures the microphone while the request is being sent. Its token is linked to
        // the caller's, so either one stops capture.
        var content = new MicrophoneContent(stop.Token);
        request.Content = content;
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
            if (!response.IsSuccessStatusCode) throw new IOException($"Интерком: HTTP {(int)response.StatusCode}. {await response.Content.ReadAsStringAsync(stop.Token)}");
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // Only when the caller did not cancel, the error and the current log tail are written
            // to last-talk-error.log. The error is then rethrown as an IOException carrying the
            // innermost message.
            var detail = exception + Environment.NewLine + LastLog;
            try { var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaLiaViewer", "diagnostics"); Directory.CreateDirectory(directory); await File.WriteAllTextAsync(Path.Combine(directory, "last-talk-error.log"), detail); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw new IOException(exception.GetBaseException().Message, exception);
        }
        finally { stop.Cancel(); try { await content.Capture; } catch (Exception) { } }
    }

    /// <summary>
    /// Sends a conditional GET using the last ETag. A 304 returns null data with the same tag, so
    /// the caller keeps its previous frame. A 204 returns null data and a null tag. Any other
    /// success returns the bytes and the new ETag.
    /// </summary>
    public async Task<(byte[] Data, string? Tag)> FrameAsync(string id, string? tag, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/devices/" + Uri.EscapeDataString(id) + "/frame");
        if (tag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", tag);
        using var response = await client.SendAsync(request, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified) return (null!, tag);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return (null!, null);
        return (await response.Content.ReadAsByteArrayAsync(token), response.Headers.ETag?.ToString());
    }
    /// <summary>
    /// Streams microphone audio as an AAC request body. Capture exposes the running capture task so
    /// TalkAsync can await it after cancelling.
    /// </summary>
    private sealed class MicrophoneContent : HttpContent
    {
        private readonly CancellationToken token;
        public Task Capture { get; private set; } = Task.CompletedTask;
        public MicrophoneContent(CancellationToken token)
        {
            this.token = token;
            Headers.ContentType = new MediaTypeHeaderValue("audio/aac");
        }
        /// <summary>
        /// Reporting no length makes HttpClient send the body without a Content-Length, in chunks.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) => SerializeToStreamAsync(stream, context, token);
        /// <summary>
        /// Replaces Capture each time serialization starts, so the awaited task is always the
        /// latest capture.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken) => Capture = CaptureAsync(stream, cancellationToken);
        private async Task CaptureAsync(Stream stream, CancellationToken cancellationToken)
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token, cancellationToken);
            await Microphone.CaptureAsync(stream, stop.Token);
        }
    }

    /// <summary>
    /// Requests a graceful shutdown and waits for the exit, with 20 seconds shared between the two.
    /// Errors and timeouts are swallowed, and Kill runs whatever happens.
    /// </summary>
    public async Task StopAsync()
    {
        await lifecycle.WaitAsync();
        try
        {
            if (process is null) return;
            try
            {
                if (!process.HasExited)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    // The status is ignored; only the process exit matters.
                    using var response = await client.PostAsync("/shutdown", null, timeout.Token);
                    await process.WaitForExitAsync(timeout.Token);
                }
            }
            catch (HttpRequestException) { } catch (OperationCanceledException) { }
            finally { Kill(); }
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree. The field is disposed and cleared even if killing
    /// throws.
    /// </summary>
    private void Kill()
    {
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(true); }
        finally { process.Dispose(); process = null; }
    }

    public void Dispose()
    {
        // Kills at once, without the /shutdown request and without taking the semaphore.
        Kill();
        client.Dispose();
        lifecycle.Dispose();
    }
}
