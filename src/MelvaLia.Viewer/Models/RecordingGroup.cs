/*
 * Groups one camera's recordings into entries that share one open callback, plus a command that
 * flips expansion.
 */
using System.Windows.Input;

namespace MelvaLia.Viewer;

public sealed class RecordingGroup : Observable {
    private bool expanded;

    public RecordingGroup(string cameraId, RecordingFile[] files, Func<RecordingFile, Task> open) {
        CameraId = cameraId;
        Entries = files.Select(file => new RecordingEntry(file, open)).ToArray();
        ToggleCommand = new AsyncCommand(() => { Expanded = !Expanded; return Task.CompletedTask; }, _ => { });
    }

    public string CameraId { get; }
    public string Title => $"Камера {CameraId}";
    public string CountLabel => Entries.Count.ToString();
    public IReadOnlyList<RecordingEntry> Entries { get; }
    /// <summary>
    /// Also raises a change for ExpandedHeight, which is computed from Expanded.
    /// </summary>
    public bool Expanded { get => expanded; set { Set(ref expanded, value); Changed("ExpandedHeight"); } }
    /// <summary>
    /// Each entry adds 56, capped at 336: 3 entries give 168 and 10 give 336.
    /// </summary>
    public double ExpandedHeight => Expanded ? Math.Min(Entries.Count * 56, 336) : 0;
    public ICommand ToggleCommand { get; }
}
