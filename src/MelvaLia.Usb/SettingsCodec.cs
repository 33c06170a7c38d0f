/*
 * Decodes and encodes device settings kept at fixed offsets in a byte buffer, each position
 * described by a SettingField. Read turns every field into a string: integers as little-endian
 * numbers in invariant culture, text up to its first zero terminator. Apply checks requested
 * string values against the field rules and writes changed ones into a copy of the buffer. It
 * compares each value with Read's output first. Any rejected value throws ArgumentException, so no
 * partially updated buffer is returned.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelvaLia.Usb;
public static class SettingsCodec
{
    /// <summary>
    /// "utf16" is little-endian with no byte order mark and throws on invalid bytes. "ansi" uses
    /// the system default code page, and any other kind falls back to ASCII; both throw on
    /// characters or bytes they cannot map.
    /// </summary>
    static Encoding TextEncoding(string kind) => kind switch { "utf16" => new UnicodeEncoding(false, false, true), "ansi" => Encoding.GetEncoding(Encoding.GetEncoding(0).CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), _ => Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback) };
    public static Dictionary<string, string> Read(byte[] data, SettingField[] fields)
    {
        var result = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            // AsSpan throws when a field reaches past the end of the buffer.
            var bytes = data.AsSpan(field.Offset, field.Length);
            result[field.Id] = field.Kind switch
            {
                "u8" => bytes[0].ToString(CultureInfo.InvariantCulture),
                "u16" => BinaryPrimitives.ReadUInt16LittleEndian(bytes).ToString(CultureInfo.InvariantCulture),
                "u32" => BinaryPrimitives.ReadUInt32LittleEndian(bytes).ToString(CultureInfo.InvariantCulture),
                "i32" => BinaryPrimitives.ReadInt32LittleEndian(bytes).ToString(CultureInfo.InvariantCulture),
                _ => Decode(bytes, field.Kind)
            };
        }
        return result;
    }
    static string Decode(ReadOnlySpan<byte> bytes, string kind)
    {
        var unit = kind == "utf16" ? 2 : 1;
        var end = 0;
        // Scans in code units, so utf16 stops only at a zero pair starting at an even offset:
        // bytes 41 00 00 00 give end 2 and the text "A". With no terminator the whole span is
        // decoded.
        for (; end + unit <= bytes.Length && (bytes[end] != 0 || (unit == 2 && bytes[end + 1] != 0)); end += unit) { }
        return TextEncoding(kind).GetString(bytes[..end]);
    }
    public static byte[] Apply(byte[] data, SettingField[] fields, Dictionary<string, string> values)
    {
        var output = (byte[])data.Clone();
        var current = Read(data, fields);
        foreach (var (key, value) in values)
        {
            var field = fields.SingleOrDefault(f => f.Id == key) ?? throw new ArgumentException("Неизвестное поле настроек.");
            // An unchanged value skips every check below, so a read-only field may be sent back as
            // it was.
            if (value == current[key]) continue;
            if (field.ReadOnly) throw new ArgumentException(field.Label + ": поле доступно только для чтения.");
            if (value is null || value.Contains('\0')) throw new ArgumentException(field.Label + ": недопустимый текст.");
            if (field.Options is { } options && !options.Any(option => option.Value == value)) throw new ArgumentException(field.Label + ": выберите значение из списка устройства.");
            var destination = output.AsSpan(field.Offset, field.Length);
            if (field.Kind is "u8" or "u16" or "u32" or "i32")
            {
                // The type limit caps the field maximum, so a u8 field with Max 1000 still accepts
                // at most 255.
                var maxByKind = field.Kind == "u8" ? byte.MaxValue : field.Kind == "u16" ? ushort.MaxValue : field.Kind == "u32" ? uint.MaxValue : int.MaxValue;
                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < field.Min || number > Math.Min(field.Max, maxByKind)) throw new ArgumentException(field.Label + ": значение вне допустимого диапазона.");
                if (field.Kind == "u8") destination[0] = (byte)number;
                else if (field.Kind == "u16") BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)number);
                else if (field.Kind == "u32") BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)number);
                else BinaryPrimitives.WriteInt32LittleEndian(destination, (int)number);
            }
            else
            {
                // Min and Max count characters here, while the byte limit is checked after
                // encoding.
                if (value.Length < field.Min || value.Length > field.Max || value.Any(char.IsControl)) throw new ArgumentException(field.Label + ": недопустимая длина или управляющий символ.");
                // The four-part count rejects short forms such as "10.1" that IPAddress.TryParse
                // accepts.
                if (field.Kind == "ipv4" && (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork || value.Split('.').Length != 4)) throw new ArgumentException(field.Label + ": введите IPv4 из четырёх чисел.");
                byte[] bytes;
                try { bytes = TextEncoding(field.Kind).GetBytes(value); } catch (EncoderFallbackException) { throw new ArgumentException(field.Label + ": символы не поддерживаются кодировкой регистратора."); }
                // Leaves room for the terminator: one zero byte, two for utf16, none for
                // "ascii-fixed". A 16-byte utf16 field therefore holds 7 characters.
                var maxBytes = field.Length - (field.Kind == "ascii-fixed" ? 0 : field.Kind == "utf16" ? 2 : 1);
                if (bytes.Length > maxBytes) throw new ArgumentException(field.Label + ": текст слишком длинный для регистратора.");
                // Zeroing first pads shorter text with terminators and leaves no earlier bytes
                // behind.
                destination.Clear();
                bytes.CopyTo(destination);
            }
        }
        return output;
    }
}
