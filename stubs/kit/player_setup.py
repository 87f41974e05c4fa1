# Stand-in for the player kit's build step: checks the ROM ZIP, then writes a new generation of the
# stand-in player (player.py) into the state folder and records it in player.json, as the launcher reads it.
import argparse
import hashlib
import json
import os
import shutil
import sys
import uuid
import zipfile


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def progress(fraction, step):
    print(f"progress {fraction} {step}", flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--state", required=True)
    parser.add_argument("--rom", required=True)
    parser.add_argument("--prepare-only", action="store_true")
    args = parser.parse_args()
    kit = os.path.dirname(os.path.abspath(__file__))

    progress(0.2, "Reading the ROM ZIP")
    generation = str(uuid.uuid4())
    folder = os.path.join(args.state, generation)
    rom = os.path.join(folder, "selected-l8.zip")
    os.makedirs(folder)
    try:
        if os.path.isdir(args.rom):
            shutil.make_archive(rom[:-len(".zip")], "zip", args.rom)
        else:
            shutil.copyfile(args.rom, rom)
        with zipfile.ZipFile(rom) as archive:
            if not archive.namelist():
                raise zipfile.BadZipFile("it has no members")
            broken = archive.testzip()
            if broken is not None:
                raise zipfile.BadZipFile(f"{broken} is damaged")
    except (OSError, zipfile.BadZipFile) as error:
        shutil.rmtree(folder)
        print(f"{args.rom} can't be used: {error}", file=sys.stderr)
        return 1

    progress(0.6, "Building the player")
    exe = os.path.join(folder, "SmashTV.exe")
    shutil.copyfile(os.path.join(kit, "player.py"), exe)
    os.chmod(exe, 0o755)
    record = {"generation": generation, "kit": sha256(os.path.join(kit, "manifest.json")),
              "exe": sha256(exe), "rom": sha256(rom)}
    with open(os.path.join(args.state, "player.json.tmp"), "w") as f:
        json.dump(record, f, indent=2)
    os.replace(os.path.join(args.state, "player.json.tmp"), os.path.join(args.state, "player.json"))

    progress(0.9, "Removing older builds")
    for name in os.listdir(args.state):
        try:
            old = str(uuid.UUID(name)) == name and name != generation
        except ValueError:
            old = False
        if old:
            shutil.rmtree(os.path.join(args.state, name), ignore_errors=True)
    return 0


if __name__ == "__main__":
    sys.exit(main())
