#!/usr/bin/env python3
"""Stand-in build step for libusbctrl.dll: gives the Linux .so its stdcall-decorated Windows export names.
Usage: decorate.py FILE (patched in place). Renames the dynamic symbols _USBCTRL_*_8 to _USBCTRL_*@8 in
.dynstr and rebuilds the SysV .hash (link with --hash-style=sysv; .gnu.hash is refused). No state file
(the library's own state file is named by env MELVALIA_A11_MEMORY). .symtab is left alone: dlsym uses
only .dynsym/.dynstr/.hash."""
import struct, sys


def die(msg):
    sys.exit(f"decorate.py: {sys.argv[1]}: {msg}")


def elf_hash(name):
    h = 0
    for c in name:
        h = ((h << 4) + c) & 0xFFFFFFFF
        g = h & 0xF0000000
        h = (h ^ (g >> 24)) & ~g & 0xFFFFFFFF
    return h


d = bytearray(open(sys.argv[1], "rb").read())
if d[:4] != b"\x7fELF" or d[4] != 2 or d[5] != 1:
    die("not a little-endian ELF64 file")
shoff, = struct.unpack_from("<Q", d, 0x28)
shentsize, shnum = struct.unpack_from("<HH", d, 0x3A)
# (name, type, flags, addr, offset, size, link, info, addralign, entsize)
secs = [struct.unpack_from("<IIQQQQIIQQ", d, shoff + i * shentsize) for i in range(shnum)]
bytype = lambda t: [s for s in secs if s[1] == t]
if bytype(0x6FFFFFF6):
    die("has .gnu.hash; link with -Wl,--hash-style=sysv")
dynsym, hsh = bytype(11)[0], bytype(5)[0]
if secs[hsh[6]] is not dynsym:
    die(".hash does not belong to .dynsym")
stroff = secs[dynsym[6]][4]
name = lambda off: bytes(d[stroff + off:d.index(b"\0", stroff + off)])
syms = [struct.unpack_from("<I", d, dynsym[4] + i * dynsym[9])[0] for i in range(dynsym[5] // dynsym[9])]

refs = set(syms)  # every offset into .dynstr that something refers to
for s in bytype(6):  # .dynamic: DT_NEEDED, DT_SONAME, DT_RPATH, DT_RUNPATH
    for o in range(s[4], s[4] + s[5], 16):
        tag, val = struct.unpack_from("<qQ", d, o)
        if tag in (1, 14, 15, 29):
            refs.add(val)
# verneed/vernaux and verdef/verdaux: (entry fmt, cnt/aux/next/name-field indexes, aux fmt, aux name/next indexes)
VER = {0x6FFFFFFE: ("<HHIII", 1, 3, 4, (2,), "<IHHII", 3, 4), 0x6FFFFFFD: ("<HHHHIII", 3, 5, 6, (), "<II", 0, 1)}
for t, (fmt, ci, ai, ni, names, afmt, an, anx) in VER.items():
    for s in bytype(t):
        o = s[4]
        while True:
            e = struct.unpack_from(fmt, d, o)
            refs.update(e[f] for f in names)
            a = o + e[ai]
            for _ in range(e[ci]):
                v = struct.unpack_from(afmt, d, a)
                refs.add(v[an])
                a += v[anx]
            if not e[ni]:
                break
            o += e[ni]

targets = [off for off in syms if name(off).startswith(b"_USBCTRL_") and name(off).endswith(b"_8")]
if not targets:
    if any(name(off).endswith(b"@8") for off in syms):
        sys.exit(print("decorate.py: already decorated") or 0)
    die("no _USBCTRL_*_8 dynamic symbols found")
for off in targets:
    shared = [r for r in refs if off < r < off + len(name(off))]
    if shared:
        die(f"{name(off).decode()} shares its .dynstr tail with offsets {shared}")
for off in targets:
    d[stroff + off + len(name(off)) - 2] = ord("@")
    print(f"decorate.py: {name(off).decode()}")

nbucket, nchain = struct.unpack_from("<II", d, hsh[4])
if nchain != len(syms):
    die(".hash nchain != number of .dynsym entries")
buckets, chains = [0] * nbucket, [0] * nchain
for i in range(1, nchain):
    b = elf_hash(name(syms[i])) % nbucket
    chains[i], buckets[b] = buckets[b], i
struct.pack_into(f"<II{nbucket}I{nchain}I", d, hsh[4], nbucket, nchain, *buckets, *chains)
open(sys.argv[1], "wb").write(d)
