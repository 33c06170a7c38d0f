/* Stand-in for the A11 body camera's vendor SDK libusbctrl.dll: reads/saves the camera's settings memory,
   kept in the binary file named by env MELVALIA_A11_MEMORY (default ./a11-memory.bin; created with default
   content when missing; saves are read-modify-write via temp file + rename). Every export is
   int NAME(unsigned char *buffer, int size) -> 1 ok, 0 failure (wrong size, not connected, file error).
   If env MELVALIA_USB_DEVICES is set, that device list file (see cfgmgr32.c) must have a line containing
   "&PID_0001\" (A11 in service USB mode), else every call fails; if unset the device counts as connected.
   The _8 names are renamed to @8 by decorate.py. Memory file layout (hex offset, size, region):
     0x0000  228 user         0x0634  689 system       0x0bcc   34 hydata
     0x00e4   62 menu         0x08e5  167 product      0x0bee   98 hydiff
     0x0122 1068 wifi         0x098c  130 rtmp         0x0c50   36 aes
     0x054e  108 wireless     0x0a0e  324 gb28181      0x0c74  344 jt808
     0x05ba   88 server       0x0b52  122 ftp          0x0dcc   46 unsupported
     0x0612   34 bluetooth                             0x0dfa 1000 capability   (total 4578) */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { USER, MENU, WIFI, WIRELESS, SERVER, BT, SYS, PROD, RTMP, GB, FTP, HYDATA, HYDIFF, AES, JT808, UNSUP, CAP, NREG };
static const int rsize[NREG] = {228, 62, 1068, 108, 88, 34, 689, 167, 130, 324, 122, 34, 98, 36, 344, 46, 1000};
#define TOTAL 4578

static int roff(int r)
{
    int o = 0;
    while (r--) o += rsize[r];
    return o;
}

enum { U8, U16, I32, STR, W16 }; /* STR: single-byte/UTF-8 bytes as written; W16: UTF-16LE from UTF-8 */
static const struct { unsigned char r, k; short off; int n; const char *s; } defs[] = {
    {USER, STR, 0, 0, "A11-0001"}, {USER, STR, 32, 0, "1001"}, {USER, W16, 64, 0, "Иванов"},
    {USER, STR, 128, 0, "01"}, {USER, W16, 160, 0, "Патруль"},
    {USER, U8, 225, 16}, {USER, U8, 226, 16}, {USER, U8, 227, 16},
    {MENU, U8, 3, 1}, {MENU, U8, 5, 1}, {MENU, U8, 11, 2}, {MENU, U8, 16, 1}, {MENU, U8, 32, 1},
    {MENU, U8, 33, 1}, {MENU, U8, 34, 2}, {MENU, U8, 35, 1}, {MENU, U8, 40, 1},
    {WIFI, I32, 0, 1}, {WIFI, I32, 4, 1}, {WIFI, STR, 8, 0, "192.168.1.50"}, {WIFI, STR, 40, 0, "255.255.255.0"},
    {WIFI, STR, 72, 0, "192.168.1.1"}, {WIFI, I32, 872, 0}, {WIFI, W16, 876, 0, "A11-AP"},
    {WIFI, STR, 940, 0, "12345678"}, {WIFI, W16, 972, 0, "Office"}, {WIFI, STR, 1036, 0, "office-pass"},
    {WIRELESS, I32, 4, 1}, {WIRELESS, STR, 8, 0, "internet"},
    {SERVER, I32, 0, 2}, {SERVER, I32, 4, 1}, {SERVER, STR, 20, 0, "0001"}, {SERVER, STR, 52, 0, "192.168.1.10"},
    {SERVER, U16, 84, 6608},
    {BT, STR, 2, 0, "A11-BT"},
    {SYS, I32, 0, 1}, {SYS, I32, 4, 10800}, {SYS, U16, 12, 10}, {SYS, U16, 78, 30}, {SYS, U16, 144, 60},
    {SYS, STR, 388, 0, "A11SN0001"},
    {PROD, STR, 0, 0, "A11SN0001"}, {PROD, STR, 20, 0, "MelvaLia"}, {PROD, STR, 28, 0, "A11"},
    {PROD, STR, 70, 0, "A11_V1.0.7"}, {PROD, STR, 102, 0, "HW1.2"}, {PROD, STR, 135, 0, "861234567890123"},
    {RTMP, U8, 129, 1}, {GB, U16, 33, 5060}, {GB, U8, 323, 3}, {FTP, U16, 48, 21},
    {JT808, I32, 8, 30}, {JT808, I32, 12, 10}, {JT808, U16, 80, 7611},
    {CAP, STR, 0, 0, "1080P;720P;480P;"}, {CAP, STR, 100, 0, "1 мин;3 мин;5 мин;10 мин;"},
    {CAP, STR, 200, 0, "Выкл.;5 сек.;10 сек.;"}, {CAP, STR, 300, 0, "Выкл.;10 сек.;30 сек.;"},
    {CAP, STR, 400, 0, "12M;8M;5M;"}, {CAP, STR, 500, 0, "1;3;5;"}, {CAP, STR, 600, 0, "Выкл.;5 сек.;10 сек.;"},
    {CAP, STR, 700, 0, "Выкл.;3 сек.;5 сек.;"}, {CAP, STR, 800, 0, "Выкл.;Низкая;Средняя;Высокая;"},
    {CAP, STR, 900, 0, "Никогда;5 мин;10 мин;"},
};

static void put_w16(unsigned char *p, const char *s)
{
    for (const unsigned char *u = (const unsigned char *)s; *u; p += 2) {
        unsigned c = *u++;
        if (c >= 0xE0) c = (c & 15) << 12 | (u[0] & 63) << 6 | (u[1] & 63), u += 2;
        else if (c >= 0xC0) c = (c & 31) << 6 | (u[0] & 63), u++;
        p[0] = c, p[1] = c >> 8;
    }
    p[0] = p[1] = 0;
}

static void defaults(unsigned char *m)
{
    memset(m, 0, TOTAL);
    for (size_t i = 0; i < sizeof defs / sizeof *defs; i++) {
        unsigned char *p = m + roff(defs[i].r) + defs[i].off;
        switch (defs[i].k) {
        case STR: strcpy((char *)p, defs[i].s); break;
        case W16: put_w16(p, defs[i].s); break;
        default: for (int b = 0; b < (defs[i].k == U8 ? 1 : defs[i].k == U16 ? 2 : 4); b++) p[b] = defs[i].n >> 8 * b;
        }
    }
}

static const char *path(void)
{
    const char *p = getenv("MELVALIA_A11_MEMORY");
    return p && *p ? p : "a11-memory.bin";
}

static int store(const unsigned char *m)
{
    char tmp[4200];
    if ((size_t)snprintf(tmp, sizeof tmp, "%s.%d.tmp", path(), (int)getpid()) >= sizeof tmp) return 0;
    FILE *f = fopen(tmp, "wb");
    if (!f) return 0;
    int ok = fwrite(m, 1, TOTAL, f) == TOTAL;
    ok &= fclose(f) == 0;
    if (ok && rename(tmp, path()) == 0) return 1;
    remove(tmp);
    return 0;
}

static int load(unsigned char *m)
{
    FILE *f = fopen(path(), "rb");
    if (!f) {
        if (errno != ENOENT) return 0;
        defaults(m);
        return store(m);
    }
    int ok = fread(m, 1, TOTAL, f) == TOTAL && fgetc(f) == EOF;
    fclose(f);
    return ok;
}

static int connected(void)
{
    const char *p = getenv("MELVALIA_USB_DEVICES");
    if (!p || !*p) return 1;
    FILE *f = fopen(p, "r");
    char l[1024];
    int ok = 0;
    while (f && !ok && fgets(l, sizeof l, f)) {
        char *s = l;
        while (isspace((unsigned char)*s)) s++;
        if (*s == '#') continue;
        for (char *c = s; *c; c++) *c = toupper((unsigned char)*c);
        ok = strstr(s, "&PID_0001\\") != NULL;
    }
    if (f) fclose(f);
    return ok;
}

/* map: for a partial save, buffer byte i goes to region offset map[i] */
static int op(int r, int save, unsigned char *b, int size, const unsigned char *map, int mapn)
{
    unsigned char m[TOTAL];
    if (!b || size != (map ? mapn : rsize[r]) || !connected() || !load(m)) return 0;
    unsigned char *p = m + roff(r);
    if (!save) return memcpy(b, p, size), 1;
    for (int i = 0; i < size; i++) p[map ? map[i] : i] = b[i];
    return store(m);
}

#define RD(name, r) int name(unsigned char *b, int n) { return op(r, 0, b, n, NULL, 0); }
#define SV(name, r) int name(unsigned char *b, int n) { return op(r, 1, b, n, NULL, 0); }
RD(USBCTRL_ReadUserInformation, USER)        SV(USBCTRL_SaveUserInformation, USER)
RD(USBCTRL_ReadIPCMenuConfig, MENU)
RD(USBCTRL_ReadWifiInformation, WIFI)        SV(USBCTRL_SaveWifiInformation, WIFI)
RD(USBCTRL_ReadWirelessInformation, WIRELESS) SV(USBCTRL_SaveWirelessInformation, WIRELESS)
RD(USBCTRL_ReadServerInformation, SERVER)    SV(USBCTRL_SaveServerInformation, SERVER)
RD(_USBCTRL_ReadBluetoothConfig_8, BT)       SV(_USBCTRL_SendBluetoothConfig_8, BT)
RD(USBCTRL_ReadSystemInfo, SYS)
RD(USBCTRL_ReadProductInformation, PROD)
RD(_USBCTRL_ReadRtmpInfo_8, RTMP)            SV(USBCTRL_SaveRtmpInformation, RTMP)
RD(USBCTRL_ReadGB28181Info, GB)              SV(USBCTRL_SaveGb28181Information, GB)
RD(USBCTRL_ReadFtpServerInfo, FTP)           SV(USBCTRL_SaveFtpServerInfo, FTP)
RD(USBCTRL_ReadHYDataServer, HYDATA)         SV(USBCTRL_SaveHYDataServer, HYDATA)
RD(USBCTRL_ReadHYDiffServer, HYDIFF)         SV(USBCTRL_SaveHYDiffServer, HYDIFF)
RD(USBCTRL_ReadAesInfo, AES)                 SV(USBCTRL_SaveAesInfo, AES)
RD(USBCTRL_ReadJT808ServerInfo, JT808)       SV(USBCTRL_SaveJT808ServerInfo, JT808)
RD(USBCTRL_ReadUnsupportFunction, UNSUP)
RD(USBCTRL_ReadMenuCapability, CAP)

int USBCTRL_SaveEncodeInformation(unsigned char *b, int n)
{
    static const unsigned char map[18] = {31, 32, 33, 45, 34, 35, 49, 37, 40, 48, 42, 41, 36, 57, 60, 58, 59, 61};
    return op(MENU, 1, b, n, map, 18);
}
