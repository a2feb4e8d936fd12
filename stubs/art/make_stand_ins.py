#!/usr/bin/env python3
"""Stand-ins for the Graide pixel shaders and cursors, which no compiler or art here can make.

Writes minimal valid DirectX 9 ps_2_0 bytecode: ColorIcon.cso multiplies its sampled input by c0
(the effect's Color); every other shader passes its input through. Cursors are blank 32x32 .cur
files and icons blank 16x16 .png files. Usage: make_stand_ins.py OUTPUT_FILE... (the file name picks what is written).
"""
import os, struct, sys, zlib

def shader(multiply_by_c0):
    tokens = [0xFFFF0200,                          # ps_2_0
              0x0200001F, 0x80000000, 0xB00F0000,  # dcl t0
              0x0200001F, 0x90000000, 0xA00F0800,  # dcl_2d s0
              0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800]  # texld r0, t0, s0
    if multiply_by_c0:
        tokens += [0x03000005, 0x800F0000, 0x80E40000, 0xA0E40000]  # mul r0, r0, c0
    tokens += [0x02000001, 0x800F0800, 0x80E40000,  # mov oC0, r0
               0x0000FFFF]                          # end
    return struct.pack("<%dI" % len(tokens), *tokens)

def blank_cursor():
    size = 32
    header = struct.pack("<IiiHHIIiiII", 40, size, size * 2, 1, 32, 0, 0, 0, 0, 0, 0)
    image = header + bytes(size * size * 4) + b"\xff" * (size * size // 8)  # AND mask of ones: transparent
    return struct.pack("<HHH", 0, 2, 1) + struct.pack("<BBBBHHII", size, size, 0, 0, 0, 0, len(image), 22) + image

def blank_png():
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(16 * 4) for _ in range(16))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 16, 16, 8, 6, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))

for path in sys.argv[1:]:
    name = os.path.basename(path)
    if name.endswith(".cur"):
        data = blank_cursor()
    elif name.endswith(".png"):
        data = blank_png()
    else:
        data = shader(name == "ColorIcon.cso")
    with open(path, "wb") as f:
        f.write(data)
