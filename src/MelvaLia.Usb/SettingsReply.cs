/*
 * Outcome of a settings request: success flag, message, and optional payloads.
 */
namespace MelvaLia.Usb;

public sealed record SettingsReply(bool Ok, string Message, SettingsSection[]? Sections = null, Dictionary<string, string>? Values = null, SettingField[]? Fields = null);
