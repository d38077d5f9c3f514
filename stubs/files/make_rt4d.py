# Stand-ins for the Radtel RT-4D files, made by this script:
# - stubs/files/codeplug.bin: the master codeplug the server hands out. Format as in
#   RadioCore/src/Rt4d.cs: "RT4DCP", layout 2, Radio ID 0 and no name (the program writes
#   each radio's own), 128 channels of 32 bytes from 0x100.
# - stubs/firmware/RT4D_MCU_V3.12.bin, FM100B_V1.2.3_45.bin, rt4d_unicode.bin: the bundled
#   firmware (MCU, DMR module, font). Header "R4FW", part (M/D/U), codeplug layout, version
#   (10 bytes ASCII), then a payload the emulated radio only checks by its sum.
import os, random, struct
here = os.path.dirname(os.path.abspath(__file__))
img = bytearray(b'\xff' * (17 * 256))
img[0:8] = b'RT4DCP\x02\x00'
img[0x10:0x24] = bytes(20)
chans = [  # name, rx MHz, tx MHz, flags (1 digital, 2 narrow)
    ("Штаб", 433.100, 433.100, 0), ("Связь-1", 433.200, 433.200, 2), ("Связь-2", 433.300, 433.300, 2),
    ("Тыл", 434.500, 434.500, 0), ("PMR1", 446.00625, 446.00625, 2), ("PMR2", 446.01875, 446.01875, 2),
    ("PMR3", 446.03125, 446.03125, 2), ("PMR4", 446.04375, 446.04375, 2), ("PMR5", 446.05625, 446.05625, 2),
    ("PMR6", 446.06875, 446.06875, 2), ("PMR7", 446.08125, 446.08125, 2), ("PMR8", 446.09375, 446.09375, 2),
    ("Ретр-1", 438.500, 430.900, 0), ("Ретр-2", 439.025, 431.425, 0), ("Разведка", 436.750, 436.750, 2),
    ("Медики", 435.250, 435.250, 0), ("Инженеры", 437.800, 437.800, 2), ("Резерв", 445.500, 445.500, 0),
    ("VHF-1", 145.500, 145.500, 0), ("VHF-2", 145.550, 145.550, 2), ("Ретр-VHF", 145.700, 145.100, 0),
    ("Авиа", 136.975, 136.975, 0), ("DMR-Штаб", 433.450, 433.450, 1), ("DMR-Тыл", 438.200, 438.200, 1),
]
for i, (name, rx, tx, fl) in enumerate(chans):
    o = 0x100 + i * 32
    rec = struct.pack('<IIB', round(rx * 1e5), round(tx * 1e5), fl) + bytes(7)
    n = name.encode('utf-8')[:16]
    rec += n + bytes(16 - len(n))
    img[o:o + 32] = rec
open(os.path.join(here, 'codeplug.bin'), 'wb').write(img)
rnd = random.Random(4)
for name, part, layout, ver, size in [("RT4D_MCU_V3.12.bin", b'M', 2, b"3.12", 3000),
                                       ("FM100B_V1.2.3_45.bin", b'D', 0, b"1.2.3", 1500),
                                       ("rt4d_unicode.bin", b'U', 0, b"1", 700)]:
    data = b'R4FW' + part + bytes([layout]) + ver.ljust(10, b'\0') + bytes(rnd.randrange(256) for _ in range(size))
    open(os.path.join(here, '..', 'firmware', name), 'wb').write(data)
