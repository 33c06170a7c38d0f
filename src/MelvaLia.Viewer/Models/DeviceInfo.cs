/*
 * A camera's state snapshot; as a record it compares by value, which CameraViewModel.Update relies
 * on.
 */
namespace MelvaLia.Viewer;

public sealed record DeviceInfo(
    string Id,
    string Address,
    bool Online,
    bool Streaming,
    string Status,
    string? PttStatus,
    string? IncomingCallId,
    int GroupId,
    string GroupName,
    bool GroupSpeak,
    bool Recording,
    int? Battery,
    DateTimeOffset? LastSeen);
