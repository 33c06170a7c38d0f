/*
 * Tracks which service-mode A11 ids are plugged in, and bumps Revision only when the sorted list
 * changes. It also tracks whether an A11 is plugged in normal mode instead. WaitForChangeAsync
 * polls every second until the list changes and reports whether a device appeared.
 */
using System.Diagnostics;
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

// What the window knows about A11 devices plugged in service USB mode (PID 0001).
internal sealed class UsbConnectionState
{
    private string[] devices = [];
    private bool alternatePresent;

    public long Revision { get; private set; }
    public bool Available => devices.Length == 1;
    public string Device => Available ? devices[0] : "";

    public string Label => devices.Length switch
    {
        0 => "A11 в сервисном USB-режиме не подключён.",
        1 => "A11 в сервисном USB-режиме: " + devices[0],
        _ => "Подключено несколько A11 в сервисном режиме. Оставьте один для настройки."
    };

    public string Status => devices.Length == 0 && alternatePresent
        ? "A11 подключён в обычном режиме. Включите на нём сервисный USB-режим."
        : Label;

    public void Update(string[] value) => Update(value, alternatePresent);

    public void Update(string[] value, bool alternate)
    {
        alternatePresent = alternate;
        // Sorting makes enumeration order irrelevant, so only a real change bumps Revision.
        var sorted = value.Order(StringComparer.Ordinal).ToArray();
        if (sorted.SequenceEqual(devices)) return;
        devices = sorted;
        Revision++;
    }

    public async Task<bool> WaitForChangeAsync(CancellationToken token)
    {
        while (true)
        {
            await Task.Delay(1000, token);
            string[] current;
            try { current = await Task.Run(() => UsbDevices.Find("0001"), token); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Trace.TraceError("USB monitor: {0}", exception);
                current = [];
            }
            // Computed before Update replaces the list: true when any id is new, false when
            // devices only went away.
            var added = current.Except(devices).Any();
            var revision = Revision;
            Update(current);
            if (Revision != revision) return added;
        }
    }
}
