#!/usr/bin/env python3
# Stand-in for the game's native player: opens the ROM ZIP named by STV_HOST_ROM_ZIP and prints one line
# with that path, the number of its members, STV_HOST_DATA and its own arguments.
import json
import os
import sys
import zipfile

rom = os.environ.get("STV_HOST_ROM_ZIP", "")
try:
    with zipfile.ZipFile(rom) as archive:
        members = len(archive.namelist())
except (OSError, zipfile.BadZipFile) as error:
    print(f"player: can't read the ROM {rom}: {error}", file=sys.stderr)
    sys.exit(1)
print(f"player: rom={rom} members={members} data={os.environ.get('STV_HOST_DATA', '')} "
      f"args={json.dumps(sys.argv[1:])}", flush=True)
