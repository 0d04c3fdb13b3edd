# Stand-in helper for the tool stand-ins: the attached devices, as files of "key=value" lines in
# the folder named by STANDIN_DEVICES (the same files the Windows API stand-in reads).
import os
import re

# Bootloader VID/PID of the HID devices that the PIC24 programmer talks to.
BOOT_IDS = {"hilink_light": (0x16D0, 0x125E), "hisens_light": (0x16D0, 0x12F4)}


def devices():
    folder = os.environ.get("STANDIN_DEVICES", "")
    if not folder or not os.path.isdir(folder):
        return []
    found = []
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if name.startswith(".") or not os.path.isfile(path):
            continue
        values = {}
        with open(path) as f:
            for line in f:
                if "=" in line:
                    key, value = line.split("=", 1)
                    values[key.strip()] = value.strip()
        found.append((path, values))
    return found


def save(path, values):
    folder, name = os.path.split(path)
    tmp = os.path.join(folder, "." + name + ".tmp")
    with open(tmp, "w") as f:
        for key, value in values.items():
            f.write("%s=%s\n" % (key, value))
    os.rename(tmp, path)


def serial_port(kind, port):
    """The device of that kind whose serial bootloader port is open under that name."""
    for path, values in devices():
        if values.get("kind") == kind and values.get("mode") == "boot" and values.get("port", "COM7") == port:
            return path, values
    return None, None


def find_version(data):
    """x.y.z of the first VERSION=x.y.z in data (bytes), or None."""
    m = re.search(rb"VERSION=([0-9]+(?:\.[0-9]+)*)", data)
    return m.group(1).decode() if m else None
