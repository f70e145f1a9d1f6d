#!/usr/bin/env python3
"""Stand-in for the DSP power-supply boards on the RS485 line (no board is rebuilt here).

Answers the bootloader's frames for the node addresses given, keeps each node's flash in
memory (blank 0xFF at start, written bits only cleared, as flash is) and prints a line per
command it handles. Usage: dsp_device.py PORT NODE [NODE ...]
"""
import os
import sys
import tty

HEADER = 0x55
BOOTLOADER_VERSION = bytes([1, 0])
METABLOCK_ADDRESS = 0x3E8000
METABLOCK_LENGTH = 12


def checksum(data):
    result = 0
    for b in data:
        result ^= b
    return result


def word(data, offset):
    return int.from_bytes(data[offset:offset + 4], "little")


def handle(node, flash, command, data):
    """Carries out one command; returns the reply payload after the status byte, or None
    with the status when the command fails."""
    def read(start, stop):
        return bytes(flash.get(a, 0xFF) for a in range(start, stop + 1))

    if command == 0x01:
        print(f"node {node}: query")
        return 0, BOOTLOADER_VERSION + read(METABLOCK_ADDRESS, METABLOCK_ADDRESS + METABLOCK_LENGTH - 1)
    if command == 0x02:
        print(f"node {node}: assigned as CAN agent")
        return 0, b""
    if command == 0x03:
        start, stop = word(data, 0), word(data, 4)
        for address in [a for a in flash if start <= a <= stop]:
            del flash[address]
        print(f"node {node}: erase 0x{start:X}..0x{stop:X}")
        return 0, b""
    if command == 0x04:
        start = word(data, 0)
        for i, b in enumerate(data[4:]):
            flash[start + i] = flash.get(start + i, 0xFF) & b
        print(f"node {node}: write {len(data) - 4} bytes at 0x{start:X}")
        return 0, b""
    if command == 0x05:
        start, stop, expected = word(data, 0), word(data, 4), int.from_bytes(data[8:10], "little")
        ok = sum(read(start, stop)) & 0xFFFF == expected
        print(f"node {node}: verify 0x{start:X}..0x{stop:X} {'matches' if ok else 'differs'}")
        return (0 if ok else 1), b""
    print(f"node {node}: unknown command 0x{command:02X}")
    return 2, b""


def main():
    port, nodes = sys.argv[1], [int(n, 0) for n in sys.argv[2:]]
    flashes = {node: {} for node in nodes}
    fd = os.open(port, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    buffer = bytearray()
    while True:
        buffer += os.read(fd, 4096)
        while buffer:
            if buffer[0] != HEADER:
                del buffer[0]
                continue
            if len(buffer) < 4 or len(buffer) < buffer[3] + 5:
                break
            frame = bytes(buffer[:buffer[3] + 5])
            del buffer[:len(frame)]
            node, command = frame[1], frame[2]
            if node not in flashes or checksum(frame[1:-1]) != frame[-1]:
                continue
            status, data = handle(node, flashes[node], command, frame[4:-1])
            reply = bytes([HEADER, node, command, len(data) + 1, status]) + data
            os.write(fd, reply + bytes([checksum(reply[1:])]))


if __name__ == "__main__":
    main()
