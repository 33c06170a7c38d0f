/*
 * Reads and writes one settings section through caller-supplied read, write, backup and
 * device-check delegates, keeping one byte snapshot per section Id. Load must run before Save: it
 * keeps a section only when two back-to-back reads match and have the declared size. Save edits
 * that snapshot, checks the device still holds it, backs it up, writes, then confirms the result
 * by decoding a fresh read.
 */
namespace MelvaLia.Usb;

/// <summary>
/// Перед записью проверяет устройство, повторно читает раздел и создаёт
/// резервную копию. Запись выполняется только через переданный delegate записи.
/// После записи выполняется полное чтение и сравнение с тем
/// изменением, которое передано в delegate записи.
/// Изменения подтверждаются чтением, но сохранение после
/// перезагрузки проверяется на самом регистраторе.
/// </summary>
sealed class SettingsEditor
{
    private readonly Func<SettingsSection, byte[]> read;
    private readonly Action<SettingsSection, byte[]> write;
    private readonly Action<SettingsSection, byte[]> backup;
    private readonly Action verifyDevice;
    /// <summary>
    /// Last confirmed bytes per section Id; Save refuses any section without an entry.
    /// </summary>
    private readonly Dictionary<string, byte[]> snapshots;

    public SettingsEditor(
        Func<SettingsSection, byte[]> read,
        Action<SettingsSection, byte[]> write,
        Action<SettingsSection, byte[]> backup,
        Action verifyDevice)
    {
        this.read = read;
        this.write = write;
        this.backup = backup;
        this.verifyDevice = verifyDevice;
        snapshots = new();
    }

    public Dictionary<string, string> Load(SettingsSection section)
    {
        // Dropped first, so a failed check or unstable read leaves no stale snapshot behind.
        snapshots.Remove(section.Id);
        verifyDevice();
        byte[] first = read(section);
        verifyDevice();
        // A 64-byte section read as 63 bytes fails the size check; otherwise the second read must
        // match byte for byte.
        if (first.Length != section.Size || !first.AsSpan().SequenceEqual(read(section)))
            throw new IOException("Параметры нестабильны или имеют неизвестный размер. Повторите чтение.");
        var values = SettingsCodec.Read(first, section.Fields);
        snapshots[section.Id] = first;
        return values;
    }

    public string Save(SettingsSection section, Dictionary<string, string> values)
    {
        if (!snapshots.TryGetValue(section.Id, out byte[]? original))
            throw new IOException("Сначала прочитайте раздел заново.");
        verifyDevice();
        byte[] edited = SettingsCodec.Apply(original, section.Fields, values);
        // Compared with the snapshot, not the edit, so device-side changes since Load stop the
        // save before backup or write.
        if (!read(section).AsSpan().SequenceEqual(original))
        {
            snapshots.Remove(section.Id);
            throw new IOException("Параметры регистратора изменились. Прочитайте раздел заново.");
        }
        if (edited.AsSpan().SequenceEqual(original))
            return "Изменений нет.";

        backup(section, original);
        verifyDevice();
        // Removed before writing, so any failure from here on forces a reload before Save can run
        // again.
        snapshots.Remove(section.Id);
        try
        {
            write(section, edited);
            verifyDevice();
            byte[] actual = read(section);
            var expected = SettingsCodec.Read(edited, section.Fields);
            var actualValues = SettingsCodec.Read(actual, section.Fields);
            // Only decoded field values are compared, so bytes outside the fields may differ.
            if (expected.Any(pair => actualValues[pair.Key] != pair.Value))
                throw new IOException("Запись выполнена, но регистратор не подтвердил значения чтением. Прочитайте раздел заново.");
            snapshots[section.Id] = actual;
            return "Изменения подтверждены чтением. Сохранение после перезагрузки проверяется на регистраторе.";
        }
        catch (Exception error)
        {
            // Any failure, including the mismatch thrown above, is wrapped with the cause kept as
            // the inner exception.
            throw new IOException("Запись могла выполниться частично. Прочитайте раздел заново перед повторной попыткой. " + error.Message, error);
        }
    }
}
