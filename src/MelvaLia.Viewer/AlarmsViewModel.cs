/*
 * Builds the alarm screen: alarms passed in from outside are filtered by period and type, grouped
 * per device into AlarmGroup rows of AlarmEntry items, and one alarm can be selected to show its
 * details, clip and a rendered map. Update is the entry point for fresh data. It compares a text
 * signature of the alarms and online devices, and calls Rebuild only when that signature changes;
 * otherwise it just pushes clip percentages into the existing entries. Clicking an entry runs
 * SelectAsync through the entry's OpenCommand, which syncs the clip player, highlights the row,
 * starts a map load and marks the alarm read. Map loads share one CancellationTokenSource, so a
 * newer selection discards an older result.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace MelvaLia.Viewer;

/// <summary>
/// One row of the list. Every derived property reads straight from the wrapped AlarmInfo; only the
/// progress value and the selection flag can change after construction.
/// </summary>
public sealed class AlarmEntry : Observable
{
    private bool selected;
    /// <summary>
    /// Seeded from ClipPercent, then changed in place by UpdateProgress, so the percentage can move
    /// without recreating the entry.
    /// </summary>
    private int? progress;

    public AlarmEntry(AlarmInfo alarm, Func<AlarmEntry, Task> open)
    {
        Alarm = alarm;
        progress = alarm.ClipPercent;
        // The callback receives this entry; command errors go to a handler that ignores them.
        OpenCommand = new AsyncCommand(() => open(this), _ => { });
    }

    public AlarmInfo Alarm { get; }
    public string Id => Alarm.Id;
    public string Title => AlarmsViewModel.TypeTitle(Alarm.Type);
    public string Details => Alarm.Timestamp.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
    public IBrush SeverityBrush => AlarmsViewModel.SeverityBrush(Alarm.Severity);
    public bool Unseen => !Alarm.Seen;
    /// <summary>
    /// Both the ready status and a non-null path are required.
    /// </summary>
    public bool HasClip => Alarm.ClipStatus == "ready" && Alarm.ClipPath != null;
    public bool IsDownloading => Alarm.ClipStatus == "downloading";
    /// <summary>
    /// A null value shows an ellipsis; 42 shows as "42%".
    /// </summary>
    public string ProgressLabel => progress is { } value ? $"{value}%" : "…";

    public void UpdateProgress(int? value)
    {
        // Returning early avoids change notifications when the value is unchanged.
        if (progress == value) return;
        Set(ref progress, value);
        // ProgressLabel is computed from progress, so it needs its own notification.
        Changed(nameof(ProgressLabel));
    }

    public bool IsSelected
    {
        get => selected;
        set => Set(ref selected, value);
    }

    public ICommand OpenCommand { get; }
}

/// <summary>
/// Alarms of one device. Entries are built once in the constructor, and the count labels are
/// recomputed on every read.
/// </summary>
public sealed class AlarmGroup : Observable
{
    private bool expanded;

    public AlarmGroup(string deviceId, AlarmInfo[] alarms, bool online, bool expanded, Func<AlarmEntry, Task> open)
    {
        DeviceId = deviceId;
        Online = online;
        this.expanded = expanded;
        // Every entry in the group shares the same open callback.
        Entries = alarms.Select(alarm => new AlarmEntry(alarm, open)).ToArray();
        ToggleCommand = new AsyncCommand(() =>
        {
            Expanded = !Expanded;
            return Task.CompletedTask;
        }, _ => { });
    }

    public string DeviceId { get; }
    public string Title => "Камера " + DeviceId;
    public bool Online { get; }
    public string Status => Online ? "В сети" : "Нет связи";
    public IReadOnlyList<AlarmEntry> Entries { get; }
    /// <summary>
    /// With 3 unseen out of 10, this gives "3 новых · 10 всего".
    /// </summary>
    public string CountLabel => $"{Entries.Count(e => e.Unseen)} новых · {Entries.Count} всего";
    public string TotalLabel => Entries.Count.ToString();
    public string UnseenLabel => Entries.Count(e => e.Unseen).ToString();
    public bool HasUnseen => Entries.Any(e => e.Unseen);

    public bool Expanded
    {
        get => expanded;
        set
        {
            Set(ref expanded, value);
            // ExpandedHeight is derived from Expanded, so it is raised alongside it.
            Changed(nameof(ExpandedHeight));
        }
    }

    /// <summary>
    /// Each row takes 56, capped at 616 (11 rows): 4 entries give 224, 20 entries give 616, and a
    /// collapsed group gives 0.
    /// </summary>
    public double ExpandedHeight => Expanded ? Math.Min(Entries.Count * 56, 616) : 0;
    public ICommand ToggleCommand { get; }
}

public sealed class AlarmsViewModel : Observable, IDisposable
{
    /// <summary>
    /// Called with the alarm id when an unseen alarm is selected.
    /// </summary>
    private readonly Func<string, Task> markRead;
    private readonly Action<string> openCamera;
    private AlarmInfo? selected;
    /// <summary>
    /// Kept sorted newest first; Rebuild filters this array.
    /// </summary>
    private AlarmInfo[] all = [];
    private HashSet<string> online = [];
    private string selectedPeriod = "7 дней";
    private string selectedType = "Все типы";
    private string error = "";
    /// <summary>
    /// The key of the last data that triggered a rebuild; Update compares against it.
    /// </summary>
    private string signature = "";
    private CancellationTokenSource? mapCancellation;
    private Bitmap? mapFrame;
    private string mapStatus = "";
    private bool clipExpanded;
    /// <summary>
    /// The full-size clip area; it starts at the collapsed size and is changed only through
    /// SetClipHostSize.
    /// </summary>
    private double clipHostWidth = 420;
    private double clipHostHeight = 304;

    public ObservableCollection<AlarmGroup> Groups { get; } = [];
    public string[] Periods { get; } = ["Сегодня", "7 дней", "30 дней"];

    public string[] Types { get; } =
    [
        "Все типы", "Кнопка SOS", "Падение", "Движение", "Камера перекрыта", "Низкий заряд", "Сбой SD-карты", "Вскрытие корпуса", "Другие"
    ];

    /// <summary>
    /// Clips are opened from a folder under the user's Videos directory.
    /// </summary>
    public RecordingsViewModel ClipPlayer { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "MelvaLia Viewer", "Тревоги"));

    public AlarmsViewModel(Func<string, Task> markRead, Action<string> openCamera)
    {
        this.markRead = markRead;
        this.openCamera = openCamera;
        OpenCameraCommand = new AsyncCommand(() =>
        {
            // No online check here; CanOpenCamera gates this in the view.
            if (selected is not null) openCamera(selected.DeviceId);
            return Task.CompletedTask;
        }, e => Error = e.Message);
        OpenMapCommand = new AsyncCommand(() =>
        {
            if (selected is { Latitude: { } lat, Longitude: { } lon })
            {
                // Invariant culture keeps a point as the decimal separator on any locale, so the
                // OpenStreetMap query stays valid.
                var link = $"https://www.openstreetmap.org/?mlat={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&mlon={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}#map=15/{lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // UseShellExecute lets the operating system open the link in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
            }
            return Task.CompletedTask;
        }, e => Error = e.Message);
        ToggleClipCommand = new AsyncCommand(() =>
        {
            ClipExpanded = !ClipExpanded;
            return Task.CompletedTask;
        }, e => Error = e.Message);
    }

    /// <summary>
    /// Changing the period or the type filter rebuilds the groups at once.
    /// </summary>
    public string SelectedPeriod { get => selectedPeriod; set { Set(ref selectedPeriod, value); Rebuild(); } }
    public string SelectedType { get => selectedType; set { Set(ref selectedType, value); Rebuild(); } }
    public string Error { get => error; set => Set(ref error, value); }
    public int UnseenCount => all.Count(a => !a.Seen);
    public bool HasUnseen => UnseenCount > 0;
    /// <summary>
    /// With 150 unseen alarms, this shows "99+".
    /// </summary>
    public string UnseenLabel => UnseenCount > 99 ? "99+" : UnseenCount.ToString();
    public bool Empty => Groups.Count == 0;
    public bool HasSelected => selected is not null;
    public string SelectedTitle => selected is null ? "Выберите тревогу слева" : TypeTitle(selected.Type);
    public string SelectedSeverity => selected is null ? "" : SeverityTitle(selected.Severity);
    /// <summary>
    /// With no selection, the brush for the "low" severity is used.
    /// </summary>
    public IBrush SelectedSeverityBrush => SeverityBrush(selected?.Severity ?? "low");
    public string SelectedTime => selected?.Timestamp.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
    public string SelectedCamera => selected is null ? "" : "Камера " + selected.DeviceId;
    /// <summary>
    /// Requires the selected alarm's device to be in the current online set.
    /// </summary>
    public bool CanOpenCamera => selected is not null && online.Contains(selected.DeviceId);
    public bool HasCoordinates => selected is { Latitude: not null, Longitude: not null };
    public bool HasClip => selected is { ClipStatus: "ready", ClipPath: not null };
    /// <summary>
    /// The value is ANDed with HasClip, so the clip can only be expanded while a clip exists; the
    /// size properties are notified because they depend on it.
    /// </summary>
    public bool ClipExpanded { get => clipExpanded; set { Set(ref clipExpanded, value && HasClip); Changed(nameof(ClipWidth)); Changed(nameof(ClipHeight)); Changed(nameof(ClipMargin)); Changed(nameof(ClipCornerRadius)); } }
    /// <summary>
    /// Collapsed, the clip is 420 by 304; expanded, it takes the last accepted host size.
    /// </summary>
    public double ClipWidth => ClipExpanded ? clipHostWidth : 420;
    public double ClipHeight => ClipExpanded ? clipHostHeight : 304;
    public Thickness ClipMargin => ClipExpanded ? new(0) : new(0, 32, 0, 0);
    public CornerRadius ClipCornerRadius => ClipExpanded ? new(0) : new(10);

    public void SetClipHostSize(double width, double height)
    {
        // Sizes smaller than the collapsed clip are ignored, and the previous host size is kept.
        if (width < 420 || height < 304) return;
        clipHostWidth = width;
        clipHostHeight = height;
        // Collapsed dimensions are constant, so notifications are needed only while expanded.
        if (ClipExpanded)
        {
            Changed(nameof(ClipWidth));
            Changed(nameof(ClipHeight));
        }
    }

    public string SelectedFileName => selected?.ClipPath is { } path ? Path.GetFileName(path) : "Нет файла";

    public string Coordinates => selected is { Latitude: { } lat, Longitude: { } lon }
        ? $"{lat:F6}, {lon:F6}"
        : "Нет координат";

    public Bitmap? MapFrame
    {
        get => mapFrame;
        // The old bitmap is disposed after the replacement, so assigning null also frees the
        // current image.
        private set
        {
            var previous = mapFrame;
            Set(ref mapFrame, value);
            previous?.Dispose();
        }
    }

    public string MapStatus
    {
        get => mapStatus;
        private set => Set(ref mapStatus, value);
    }

    /// <summary>
    /// An unknown status, or no selection, gives the default text.
    /// </summary>
    public string ClipStatus => selected?.ClipStatus switch
    {
        "pending" => "Ожидаем завершения записи на регистраторе…",
        "downloading" => "Скачиваем тревожный ролик…",
        "error" => "Не удалось скачать тревожный ролик. Повторим при подключении A11.",
        "unavailable" => "Тревожный ролик не найден на регистраторе",
        "shared" => "Регистратор предоставил тот же ролик, что и для другой тревоги",
        _ => "Клип с регистратора пока недоступен"
    };

    public ICommand ToggleClipCommand { get; }

    public ICommand OpenCameraCommand { get; }
    public ICommand OpenMapCommand { get; }

    /// <summary>
    /// Runs the light path when nothing structural changed and the full rebuild otherwise.
    /// </summary>
    public void Update(AlarmInfo[] alarms, IEnumerable<string> onlineDeviceIds)
    {
        var onlineSet = onlineDeviceIds.ToHashSet(StringComparer.Ordinal);
        // Per alarm, the signature holds id, Seen, ClipStatus and ClipPath in the given order,
        // followed by the sorted online ids. ClipPercent and Timestamp are left out, so a progress
        // tick alone does not rebuild the list.
        var nextSignature = string.Join('|', alarms.Select(a => $"{a.Id}:{a.Seen}:{a.ClipStatus}:{a.ClipPath}")) + "/" +
                            string.Join('|', onlineSet.Order(StringComparer.Ordinal));

        if (nextSignature == signature)
        {
            // All alarms are still replaced so the counts read fresh data, but no notifications
            // are raised on this path.
            all = alarms.OrderByDescending(a => a.Timestamp).ToArray();
            // ToDictionary throws if two alarms share an id.
            var progress = alarms.ToDictionary(a => a.Id, a => a.ClipPercent, StringComparer.Ordinal);
            foreach (var entry in Groups.SelectMany(g => g.Entries))
                if (progress.TryGetValue(entry.Id, out var value)) entry.UpdateProgress(value);
            return;
        }

        signature = nextSignature;
        all = alarms.OrderByDescending(a => a.Timestamp).ToArray();
        // The online set is replaced only on the rebuild path.
        online = onlineSet;
        Rebuild();
        Changed(nameof(UnseenCount));
        Changed(nameof(HasUnseen));
        Changed(nameof(UnseenLabel));
    }

    public void UpdateOnline(IEnumerable<string> onlineDeviceIds) => Update(all, onlineDeviceIds);

    /// <summary>
    /// Regenerates every group and entry from all, then restores selection and expansion state onto
    /// the new objects.
    /// </summary>
    private void Rebuild()
    {
        var selectedId = selected?.Id;
        // Expansion per device is captured before Groups.Clear discards the old groups.
        var expanded = Groups.ToDictionary(g => g.DeviceId, g => g.Expanded, StringComparer.Ordinal);
        // "Сегодня" counts from local midnight; any value other than the two named ones falls back
        // to 7 days.
        var cutoff = SelectedPeriod switch
        {
            "Сегодня" => new DateTimeOffset(DateTime.Today),
            "30 дней" => DateTimeOffset.Now.AddDays(-30),
            _ => DateTimeOffset.Now.AddDays(-7)
        };
        // The comparison uses the coarse TypeFilter label, so types outside the seven named ones
        // match only "Другие".
        var filtered = all.Where(a => a.Timestamp >= cutoff &&
            (SelectedType == "Все типы" || TypeFilter(a.Type) == SelectedType)).ToArray();

        Groups.Clear();
        // Groups are ordered by their newest alarm; entries within a group keep the newest-first
        // order of all.
        foreach (var group in filtered.GroupBy(a => a.DeviceId).OrderByDescending(g => g.Max(a => a.Timestamp)))
            Groups.Add(new AlarmGroup(
                group.Key,
                group.ToArray(),
                online.Contains(group.Key),
                expanded.TryGetValue(group.Key, out var wasExpanded) ? wasExpanded : Groups.Count == 0,
                SelectAsync));

        // The selection survives only if that alarm still passes the filters; otherwise it becomes
        // null.
        selected = filtered.FirstOrDefault(a => a.Id == selectedId);
        if (!HasClip)
        {
            ClipExpanded = false;
            ClipPlayer.Selected = null;
        }
        // The clip is reopened only when its path differs from the one already loaded; the
        // returned task is not awaited.
        if (HasClip && selected?.ClipPath != ClipPlayer.Selected?.Path)
        {
            ClipPlayer.OpenFileAsync(selected!.ClipPath!, selected.DeviceId);
        }
        // When a filter drops the selection, the pending map load is cancelled and the image is
        // released.
        if (selected is null && selectedId is not null)
        {
            mapCancellation?.Cancel();
            MapFrame = null;
        }
        // The entries are new objects, so the highlight has to be reapplied by id.
        foreach (var entry in Groups.SelectMany(g => g.Entries))
            entry.IsSelected = entry.Id == selectedId;
        NotifySelected();
        Changed(nameof(Empty));
    }

    /// <summary>
    /// Invoked from an entry's OpenCommand; the order below updates the detail pane before awaiting
    /// the server call.
    /// </summary>
    private async Task SelectAsync(AlarmEntry entry)
    {
        var previousId = selected?.Id;
        selected = entry.Alarm;
        if (!HasClip)
        {
            ClipExpanded = false;
            ClipPlayer.Selected = null;
        }
        else if (selected.ClipPath != ClipPlayer.Selected?.Path)
        {
            ClipPlayer.OpenFileAsync(selected.ClipPath!, selected.DeviceId);
        }
        foreach (var group in Groups)
            foreach (var row in group.Entries)
                row.IsSelected = row.Id == entry.Id;
        NotifySelected();
        // The map is reloaded only for a different alarm, and runs in the background without being
        // awaited.
        if (previousId != selected.Id)
            _ = LoadMapAsync(selected);
        if (!selected.Seen)
        {
            try
            {
                await markRead(selected.Id);
                // A record copy marks the local alarm as seen without waiting for new data from
                // outside.
                all = all.Select(a => a.Id == entry.Id ? a with { Seen = true } : a).ToArray();
                // Reset so the following Update takes the rebuild path and the unseen counts
                // refresh.
                signature = "";
                Update(all, online);
            }
            catch (Exception exception)
            {
                // If markRead or the refresh fails, the message is shown and the alarm stays
                // unseen locally.
                Error = exception.Message;
            }
        }
    }

    private async Task LoadMapAsync(AlarmInfo alarm)
    {
        // Cancelling the previous load makes its result be discarded when it arrives.
        mapCancellation?.Cancel();
        mapCancellation?.Dispose();
        mapCancellation = new CancellationTokenSource();
        var token = mapCancellation.Token;
        MapFrame = null;
        if (alarm.Latitude is not { } latitude || alarm.Longitude is not { } longitude)
        {
            MapStatus = "Нет координат";
            return;
        }
        MapStatus = "Загрузка карты…";
        try
        {
            var image = await AlarmMap.RenderAsync(latitude, longitude, token);
            // The result is applied on the UI thread. The token is checked again there because a
            // newer selection may have cancelled this load after rendering finished, in which case
            // the unused image is disposed.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested)
                {
                    image?.Dispose();
                    return;
                }
                MapFrame = image;
                // A null image is shown as the offline message.
                MapStatus = image == null ? "Карта недоступна без интернета" : "";
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            MapStatus = "Карта недоступна: " + exception.Message;
        }
    }

    /// <summary>
    /// Cancels any map load, frees the bitmap and disposes the clip player.
    /// </summary>
    public void Dispose()
    {
        mapCancellation?.Cancel();
        mapCancellation?.Dispose();
        MapFrame = null;
        ClipPlayer.Dispose();
    }

    /// <summary>
    /// Raises every property derived from the selection; a new selection-dependent property needs a
    /// line here.
    /// </summary>
    private void NotifySelected()
    {
        Changed(nameof(HasSelected));
        Changed(nameof(SelectedTitle));
        Changed(nameof(SelectedSeverity));
        Changed(nameof(SelectedSeverityBrush));
        Changed(nameof(SelectedTime));
        Changed(nameof(SelectedCamera));
        Changed(nameof(CanOpenCamera));
        Changed(nameof(HasCoordinates));
        Changed(nameof(Coordinates));
        Changed(nameof(ClipStatus));
        Changed(nameof(SelectedFileName));
        Changed(nameof(HasClip));
        Changed(nameof(ClipExpanded));
        Changed(nameof(ClipWidth));
        Changed(nameof(ClipHeight));
    }

    /// <summary>
    /// The display title for an alarm. Two video types share one title, and unlisted types get a
    /// generic one.
    /// </summary>
    public static string TypeTitle(string type) => type switch
    {
        "emergency" => "Кнопка SOS",
        "fall_detection" => "Падение",
        "motion_detection" => "Движение",
        "video_obscured" or "video_signal_loss" => "Камера перекрыта",
        "power_low" => "Низкий заряд",
        "video_storage_failure" => "Сбой SD-карты",
        "tamper" => "Вскрытие корпуса",
        "vibration" => "Вибрация",
        "fire" => "Пожар",
        "power_off" => "Отключение питания",
        "custom_alarm" => "Тревога устройства",
        "illegal_door_open" => "Открыта дверь",
        "auth_failure" => "Ошибка авторизации",
        "temperature_alarm" => "Перегрев",
        "speeding" => "Превышение скорости",
        "geofence_enter_exit" => "Геозона",
        "acc_on" => "Зажигание включено",
        "overtime_parking" => "Длительная стоянка",
        "gnss_module_failure" => "Сбой GPS",
        "fatigue_driving" => "Усталость водителя",
        _ => "Другая тревога"
    };

    /// <summary>
    /// A coarser mapping matching the Types list: for example, "fire" is titled "Пожар" by
    /// TypeTitle but filters as "Другие".
    /// </summary>
    private static string TypeFilter(string type) => type switch
    {
        "emergency" => "Кнопка SOS",
        "fall_detection" => "Падение",
        "motion_detection" => "Движение",
        "video_obscured" or "video_signal_loss" => "Камера перекрыта",
        "power_low" => "Низкий заряд",
        "video_storage_failure" => "Сбой SD-карты",
        "tamper" => "Вскрытие корпуса",
        _ => "Другие"
    };

    /// <summary>
    /// Any severity not listed reads as low.
    /// </summary>
    public static string SeverityTitle(string severity) => severity switch
    {
        "critical" => "Критическая",
        "high" => "Высокая",
        "medium" => "Средняя",
        _ => "Низкая"
    };

    /// <summary>
    /// Unlisted severities get gray, the same brush as an empty selection.
    /// </summary>
    public static IBrush SeverityBrush(string severity) => severity switch
    {
        "critical" => Brushes.IndianRed,
        "high" => Brushes.Goldenrod,
        "medium" => Brushes.SlateGray,
        _ => Brushes.Gray
    };
}
