/*
 * One alarm for a device, with its clip's state and progress and an optional position.
 */
namespace MelvaLia.Viewer;

public sealed record AlarmInfo(
    string Id,
    string DeviceId,
    string Type,
    string Severity,
    DateTimeOffset Timestamp,
    bool Seen,
    string? ClipStatus,
    string? ClipPath,
    int? ClipPercent,
    double? Latitude,
    double? Longitude);
