/*
 * Records for groups and for the device-id-to-group-id assignments that are edited.
 */
namespace MelvaLia.Viewer;

public sealed record IntercomGroup(
    int Id,
    string Name,
    bool Listen,
    bool Speak);

public sealed record GroupConfig(
    IntercomGroup[] Groups,
    Dictionary<string, int> Members);
