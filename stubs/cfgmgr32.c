/* Stand-in for Windows cfgmgr32.dll: CM_Get_Device_ID_List_SizeW / CM_Get_Device_ID_ListW answered from
   the text file named by env MELVALIA_USB_DEVICES (default ./usb-devices.txt), re-read on every call:
   one device instance id per line (e.g. USB\VID_1D6B&PID_0001\A11SN0001), blank and '#' lines ignored,
   missing file = no devices. WCHAR = uint16_t (UTF-16). */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CR_SUCCESS 0
#define CR_INVALID_POINTER 3
#define CR_BUFFER_SMALL 0x1A
#define CM_GETIDLIST_FILTER_ENUMERATOR 0x1

/* filter is "Enumerator" (or "Enumerator\DeviceID"): case-insensitive prefix ending at a '\' or at the end */
static int match(const char *id, const uint16_t *f)
{
    for (; *f; f++, id++)
        if (!*id || *f > 127 || toupper((unsigned char)*id) != toupper(*f)) return 0;
    return !*id || *id == '\\';
}

/* writes the multi-string into out[0..cap) as far as it fits; returns WCHARs needed incl. the final NUL */
static uint32_t build(const uint16_t *filter, uint32_t flags, uint16_t *out, uint32_t cap)
{
    const char *p = getenv("MELVALIA_USB_DEVICES");
    FILE *f = fopen(p && *p ? p : "usb-devices.txt", "r");
    uint32_t n = 0;
    char l[1024];
    while (f && fgets(l, sizeof l, f)) {
        char *s = l, *e;
        while (isspace((unsigned char)*s)) s++;
        for (e = s + strlen(s); e > s && isspace((unsigned char)e[-1]);) *--e = 0;
        if (!*s || *s == '#' || ((flags & CM_GETIDLIST_FILTER_ENUMERATOR) && !match(s, filter))) continue;
        for (;; s++, n++) {
            if (n < cap) out[n] = (unsigned char)*s;
            if (!*s) break;
        }
        n++;
    }
    if (f) fclose(f);
    if (n < cap) out[n] = 0;
    return n + 1;
}

uint32_t CM_Get_Device_ID_List_SizeW(uint32_t *length, const uint16_t *filter, uint32_t flags)
{
    if (!length || ((flags & CM_GETIDLIST_FILTER_ENUMERATOR) && !filter)) return CR_INVALID_POINTER;
    *length = build(filter, flags, NULL, 0);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_ID_ListW(const uint16_t *filter, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    if (!buffer || !length || ((flags & CM_GETIDLIST_FILTER_ENUMERATOR) && !filter)) return CR_INVALID_POINTER;
    if (build(filter, flags, buffer, length) > length) {
        buffer[0] = 0;
        return CR_BUFFER_SMALL;
    }
    return CR_SUCCESS;
}
