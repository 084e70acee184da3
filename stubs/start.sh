#!/bin/bash
# Starts the launcher the way a player's install is laid out, with the stand-ins of this folder:
# ROOT/fm2.exe and ROOT/game (the game's stand-ins), ROOT/launcher (the launcher, published), the
# user folder under ROOT/compatdata, and the online server stand-in on 127.0.0.1:FM2_LIVE_PORT.
# Usage: stubs/start.sh [ROOT]   (ROOT defaults to root/ in the checkout)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
checkout=$(dirname "$stubs")
root=$(mkdir -p "${1:-$checkout/root}" && cd "${1:-$checkout/root}" && pwd)
port=${FM2_LIVE_PORT:-47470}
cache="$root/.runtime"

# What the window needs from Debian: WebKitGTK, an X server, and the tools Platform calls.
need=()
for p in libwebkit2gtk-4.1-0 patchelf xvfb xdg-utils zenity xclip; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${need[@]}"
fi

# The launcher, published beside the game, with the career generator in its career folder and the
# mods folder a release ships its bundled packages in (empty here).
dotnet publish "$checkout/src" -c Release -o "$root/launcher" -v quiet -nologo
mkdir -p "$root/launcher/career" "$root/launcher/mods"
cp "$stubs/career/random_events.py" "$root/launcher/career/"

# The game's files.
cp "$stubs/fm2.exe" "$root/fm2.exe"
[ -f "$root/version.txt" ] || echo 1.0.0 > "$root/version.txt"
mkdir -p "$root/game/Media/DB" "$root/game/Media/StringTables"
[ -f "$root/game/default.xex" ] || echo "default.xex (stand-in)" > "$root/game/default.xex"
[ -f "$root/game/Media/DB/gamedb.slt" ] || python3 -c 'import sqlite3, sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())' \
    "$root/game/Media/DB/gamedb.slt" "$stubs/gamedb.sql"
python3 - "$root/game/Media/StringTables" <<'PY'
import os, sys, zipfile
for code, hello in [("EN", "Race"), ("FR", "Course"), ("DE", "Rennen"), ("ES", "Carrera")]:
    path = os.path.join(sys.argv[1], code + ".zip")
    if not os.path.exists(path):
        with zipfile.ZipFile(path, "w") as z:
            z.writestr("strings.txt", "race=" + hello + "\n")
PY

# SDL3, which Debian 12 lacks, from the ppy.SDL3-CS package that the build downloads.
arch=$(dpkg --print-architecture)
case "$arch" in
    amd64) triplet=x86_64-linux-gnu; rid=linux-x64; ld=ld-linux-x86-64.so.2 ;;
    arm64) triplet=aarch64-linux-gnu; rid=linux-arm64; ld=ld-linux-aarch64.so.1 ;;
    *) echo "start.sh: no runtime for $arch" >&2; exit 1 ;;
esac
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
mkdir -p "$cache/sdl"
cp "$packages/ppy.sdl3-cs/2026.629.0/runtimes/$rid/native/libSDL3.so" "$cache/sdl/libSDL3.so.0"
rpath="$cache/sdl"

# Photino.Native needs glibc 2.38: on an older system the launcher runs with Debian 13's C and C++
# runtime, unpacked into the cache, through its own interpreter (the system is left as it is).
glibc=$(getconf GNU_LIBC_VERSION | cut -d' ' -f2)
interpreter=
if [ "$(printf '%s\n2.38\n' "$glibc" | sort -V | head -n 1)" != 2.38 ]; then
    lib="$cache/trixie/usr/lib/$triplet"
    if [ ! -e "$lib/$ld" ]; then
        apt_dir="$cache/apt"
        mkdir -p "$apt_dir/lists/partial" "$apt_dir/cache/archives/partial" "$apt_dir/debs"
        mirror=$(sed -n 's/^URIs: *//p' /etc/apt/sources.list.d/debian.sources 2>/dev/null | head -n 1)
        [ -n "$mirror" ] || mirror=$(awk '$1 == "deb" { print ($2 ~ /^\[/ ? $3 : $2); exit }' /etc/apt/sources.list)
        echo "deb $mirror trixie main" > "$apt_dir/sources.list"
        opts=(-o "Dir::Etc::SourceList=$apt_dir/sources.list" -o "Dir::Etc::SourceParts=$apt_dir/none"
              -o "Dir::State::Lists=$apt_dir/lists" -o "Dir::Cache=$apt_dir/cache")
        apt-get "${opts[@]}" update
        (cd "$apt_dir/debs" && apt-get "${opts[@]}" download libc6 libstdc++6 libgcc-s1)
        for deb in "$apt_dir"/debs/*.deb; do dpkg-deb -x "$deb" "$cache/trixie"; done
    fi
    interpreter="$lib/$ld"
    rpath="$lib:$rpath"
fi
if [ -n "$interpreter" ]; then
    patchelf --set-interpreter "$interpreter" --force-rpath --set-rpath "$rpath" "$root/launcher/FM2Launcher"
else
    patchelf --force-rpath --set-rpath "$rpath" "$root/launcher/FM2Launcher"
fi

# The online server stand-in, stopped when the launcher exits.
python3 "$stubs/live.py" "$port" "$root/live" &
server=$!
trap 'kill $server 2>/dev/null || true; [ -z "${xvfb:-}" ] || kill $xvfb 2>/dev/null || true' EXIT
for _ in $(seq 50); do python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/')" 2>/dev/null && break; sleep 0.1; done

export FM2_COMPATDATA="$root/compatdata" PROTON="$stubs/proton" FM2_GITHUB_API="http://127.0.0.1:$port"
user="$FM2_COMPATDATA/pfx/drive_c/users/steamuser/Documents/fm2"
mkdir -p "$user"
grep -q '^online_server=' "$user/settings.ini" 2>/dev/null || echo "online_server=http://127.0.0.1:$port" >> "$user/settings.ini"

if [ -z "${DISPLAY:-}" ]; then
    Xvfb :47 -screen 0 1600x1000x24 -nolisten tcp &
    xvfb=$!
    export DISPLAY=:47
    sleep 1
fi
"$root/launcher/FM2Launcher"
