/*
 * Asks the Windows configuration manager for the ids of present devices under the USB enumerator
 * and keeps those whose product id segment matches exactly.
 */
using System.Runtime.InteropServices;

namespace MelvaLia.Usb;

// Lists present USB device instance ids (USB\VID_xxxx&PID_yyyy\serial) through the configuration manager.
public static class UsbDevices
{
    private const uint FilterEnumerator = 0x1, FilterPresent = 0x100;
    private const int Success = 0, BufferSmall = 0x1A;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_ListW(string filter, [Out] char[] buffer, uint length, uint flags);

    public static string[] Find(string productId)
    {
        while (true)
        {
            // The list can grow between the size query and the list call; a buffer-too-small
            // result loops back for a fresh size.
            var result = CM_Get_Device_ID_List_SizeW(out var length, "USB", FilterEnumerator | FilterPresent);
            if (result != Success) throw new IOException($"Не удалось получить список USB-устройств (CR {result}).");
            var buffer = new char[length];
            result = CM_Get_Device_ID_ListW("USB", buffer, length, FilterEnumerator | FilterPresent);
            if (result == BufferSmall) continue;
            if (result != Success) throw new IOException($"Не удалось получить список USB-устройств (CR {result}).");
            // The buffer holds null-separated ids followed by empty entries, which
            // RemoveEmptyEntries drops. The trailing backslash makes the match cover the whole
            // segment: with 0001, an interface id such as ...&PID_0001&MI_00\... is skipped.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
                .Where(id => id.Contains("&PID_" + productId + "\\", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }
}
