# Stand-in for the weighing module, a device: Modbus RTU station 1 on a pseudo-terminal linked as ./COM3.
# Usage: python3 stubs/scale.py <grams>. Registers 0x2002 (high word) and 0x2003 hold grams * 10000.
import os, sys, time, tty

def crc(frame):
    value = 0xFFFF
    for b in frame:
        value ^= b
        for _ in range(8):
            value = value >> 1 ^ 0xA001 if value & 1 else value >> 1
    return bytes([value & 0xFF, value >> 8])

weight = round(float(sys.argv[1]) * 10000)
registers = {0x2002: weight >> 16, 0x2003: weight & 0xFFFF}
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists('COM3'):
    os.remove('COM3')
os.symlink(os.ttyname(slave), 'COM3')
os.close(slave)
buffer = b''
while True:
    try:
        buffer += os.read(master, 256)
    except OSError:  # no one has the port open
        buffer = b''
        time.sleep(0.05)
        continue
    if len(buffer) < 8:
        continue
    frame, buffer = buffer[:8], b''
    if frame[0] != 1 or frame[1] != 3 or crc(frame[:6]) != frame[6:]:
        continue
    start, count = frame[2] << 8 | frame[3], frame[4] << 8 | frame[5]
    addresses = range(start, start + count)
    if count and all(a in registers for a in addresses):
        answer = bytes([1, 3, 2 * count]) + b''.join(registers[a].to_bytes(2, 'big') for a in addresses)
    else:
        answer = bytes([1, 0x83, 2])
    os.write(master, answer + crc(answer))
