/*
 * Runs the viewer's built-in checks from the command line, returning 0 on success and 1 with the
 * first failure's message otherwise. Run exercises recording-name scanning, JPEG frame splitting
 * and camera reconciliation on temporary or in-memory data, and each check throws through Require.
 * RunAudio plays a one-second tone, captures the microphone for two seconds, and judges the result
 * from the played count, the microphone level log and the encoded size.
 */
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace MelvaLia.Viewer;

// The viewer's own checks (--self-check) and a sound check (--audio-self-check); both print their result.
internal static class SelfCheck
{
    public static int Run()
    {
        try
        {
            CheckRecordings();
            CheckJpegFrames();
            CheckCameras();
            Console.WriteLine("Самопроверка пройдена.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Самопроверка не пройдена: " + exception.Message);
            return 1;
        }
    }

    public static int RunAudio()
    {
        try
        {
            // 16000 samples of 16-bit audio; with 16000 as the sample rate in the formula, that is
            // one second of 440 Hz at amplitude 8000.
            var tone = new byte[32000];
            for (var i = 0; i < tone.Length / 2; i++)
                BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 440 * i / 16000) * 8000));
            var played = 0;
            AudioPlayer.PlayAsync(new MemoryStream(tone), CancellationToken.None, count => played += count).GetAwaiter().GetResult();
            using var encoded = new MemoryStream();
            using (var capture = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                // The two-second cancellation ends the capture, so the cancellation exception is
                // expected and ignored.
                try { Microphone.CaptureAsync(encoded, capture.Token).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { }
            }
            // Expects the level log in the diagnostics folder to hold peak=N and seconds= entries;
            // the text after seconds= is printed as it stands.
            var level = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaLiaViewer", "diagnostics", "microphone-level.log"));
            var peak = int.Parse(Regex.Match(level, @"peak=(\d+)").Groups[1].Value);
            Console.WriteLine($"Воспроизведено {played} из {tone.Length} байт тона 440 Гц. Микрофон: пик {peak}/32768, {level[(level.IndexOf("seconds=") + 8)..]} с, AAC {encoded.Length} байт.");
            // Passes only if every tone byte was played, the microphone peak is above zero and the
            // encoder produced output.
            return played == tone.Length && peak > 0 && encoded.Length > 0 ? 0 : 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Проверка звука не пройдена: " + exception.Message);
            return 1;
        }
    }

    private static void CheckRecordings()
    {
        var folder = Directory.CreateTempSubdirectory("melvalia-check-").FullName;
        try
        {
            // Three names follow the camera-date-time-suffix pattern; other.mp4 and the name with
            // a short date must be rejected.
            foreach (var name in new[] { "MelvaLia-A1-20261210-101500-a.mp4", "MelvaLia-A1-20261210-111500-b.mp4", "MelvaLia-B2-20261210-121500-c.mp4", "other.mp4", "MelvaLia-A1-2026-x.mp4" })
                File.WriteAllBytes(Path.Combine(folder, name), [0]);
            var files = RecordingsViewModel.Scan(folder);
            Require(files.Length == 3 && files.All(file => file.CameraId is "A1" or "B2"), "Записи выбраны не по шаблону имени.");
            var groups = RecordingsViewModel.GroupByCamera(files, _ => Task.CompletedTask);
            Require(groups.Length == 2 && groups.Single(group => group.CameraId == "A1").Entries.Count == 2, "Записи не сгруппированы по камерам.");
        }
        finally { Directory.Delete(folder, true); }
    }

    private static void CheckJpegFrames()
    {
        byte[] first = [0xFF, 0xD8, 1, 0xFF, 0xD9], second = [0xFF, 0xD8, 0xFF, 2, 0xFF, 0xD9];
        var frames = new List<byte[]>();
        // The junk byte 7, a stray 0xFF, the zero between frames and the trailing 0xFF must all be
        // dropped. The 0xFF 0x02 inside the second frame must not end it early, so only the two
        // spans from start marker to end marker come out.
        var enumerator = RecordingsViewModel.JpegFrames(new MemoryStream([7, 0xFF, .. first, 0, .. second, 0xFF]), CancellationToken.None).GetAsyncEnumerator();
        while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult()) frames.Add(enumerator.Current);
        Require(frames.Count == 2 && frames[0].SequenceEqual(first) && frames[1].SequenceEqual(second), "Кадры JPEG разделены неверно.");
    }

    private static void CheckCameras()
    {
        var model = new MainViewModel((_, _) => Task.CompletedTask, (_, _, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, (_, _, _) => Task.CompletedTask);
        try
        {
            // Two of three online should give the count label and put all three cameras in the
            // group editor.
            model.Reconcile([Device("A1", true), Device("B2", true), Device("C3", false)]);
            Require(model.CountLabel == "2 из 3 в сети" && model.GroupEditor.Members.Count == 3, "Камеры сервера не сверены с сеткой.");
            model.SelectedCamera = model.Cameras.Single(camera => camera.Id == "C3");
            Require(!model.CanTalk && model.AudioStatus == "Звук выключен", "Интерком доступен для камеры без связи.");
            model.Reconcile([Device("A1", true)]);
            Require(model.SelectedCamera is null && model.Cameras.Count == 1, "Пропавшая камера осталась выбранной.");
            // A server that was never started must not be restarted.
            Require(!model.ShouldRestartServer(["192.0.2.1"]), "Незапущенный сервер перезапускается.");
            model.WifiSsid = "Office";
            // A seven-character password must be refused with the at-least-8 message.
            model.WifiPassword = "1234567";
            model.WifiCommand.Execute(null);
            Require(!model.WifiReady && model.Error.Contains("не менее 8"), "Короткий пароль Wi-Fi принят.");
        }
        finally { model.CloseAsync().GetAwaiter().GetResult(); }
    }

    /// <summary>
    /// Online also sets Streaming; the addresses come from the reserved documentation range.
    /// </summary>
    private static DeviceInfo Device(string id, bool online) => new(id, "192.0.2.10", online, online, "", null, null, 1, "Основная", true, false, null, null);

    private static void Require(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }
}
