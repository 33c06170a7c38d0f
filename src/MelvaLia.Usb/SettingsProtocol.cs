namespace MelvaLia.Usb;

public sealed record SettingOption(string Value, string Label);

// Text kinds use Min and Max as the length in characters.
public sealed record SettingField(string Id, string Label, int Offset, int Length, string Kind, SettingOption[]? Options = null, long Min = 0, long Max = long.MaxValue, bool ReadOnly = false, bool Secret = false);

/// <summary>
/// An empty WriteFunction marks the section read-only. Size is the byte length of the native
/// buffer.
/// </summary>
public sealed record SettingsSection(string Id, string Title, int Size, string ReadFunction, string WriteFunction, SettingField[] Fields);

// Command: "list", "read" or "save"; Device: the service-mode USB device id that the session works with.
public sealed record SettingsRequest(string Command, string Device, string? Section = null, Dictionary<string, string>? Values = null);
