/*
 * Describes a saved recording for display. For example, 3145728 bytes shows as 3.0 МБ.
 */
using System.IO;

namespace MelvaLia.Viewer;

public sealed record RecordingFile(string Path, string CameraId, DateTime Created, long Bytes)
{
    public string Title => "Камера " + CameraId;
    public string Details => $"{Created:dd.MM.yyyy HH:mm:ss} · {Bytes / 1048576d:0.0} МБ";
}
