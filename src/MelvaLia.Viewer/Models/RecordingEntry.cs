/*
 * Wraps one recording as a selectable list item whose command passes that recording to the
 * supplied open callback.
 */
using System.Windows.Input;

namespace MelvaLia.Viewer;

public sealed class RecordingEntry(RecordingFile file, Func<RecordingFile, Task> open) : Observable {
    private bool selected;

    public RecordingFile File { get; } = file;
    /// <summary>
    /// For example, 3,145,728 bytes divided by 1,048,576 shows as 3.0.
    /// </summary>
    public string Details => $"{File.Created:dd.MM.yyyy HH:mm:ss} · {File.Bytes / 1_048_576.0:0.0} МБ";
    public bool IsSelected { get => selected; set => Set(ref selected, value); }
    public ICommand OpenCommand { get; } = new AsyncCommand(() => open(file), _ => { });
}
