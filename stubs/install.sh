#!/usr/bin/env bash
# Gets the Wine prefix ready for the program: builds the stand-ins for the Windows programs Wine
# lacks (robocopy.exe that can copy several files at once, tar.exe) and puts them where the
# program looks for them, the prefix's system32; gives the forms' Segoe UI a font that exists; and
# makes the HOME with an ALSA null device that wine runs with (.audiohome). Run with WINEPREFIX set.
set -euo pipefail
cd "$(dirname "$0")/.."
: "${WINEPREFIX:?set WINEPREFIX to the Wine prefix the program runs in}"
rid=win-x64; [ "$(uname -m)" = aarch64 ] && rid=win-arm64
if [ ! -d "$WINEPREFIX/drive_c/windows/system32" ]; then
  wineboot -i >/dev/null 2>&1 || true
  wineserver -w || true
fi
for stub in robocopy tar; do
  [ -f "stubs/$stub/$stub.csproj" ] || continue
  dotnet publish "stubs/$stub/$stub.csproj" -c Release -r "$rid" -o "out/stubs/$stub"
  cp "out/stubs/$stub/$stub.exe" "$WINEPREFIX/drive_c/windows/system32/$stub.exe"
  # Wine would otherwise run its own robocopy from system32 in place of the file put there.
  wine reg add 'HKCU\Software\Wine\DllOverrides' /v "$stub.exe" /d native /f >/dev/null
done
# Wine has no Segoe UI, and its fallback for it is missing too.
wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v 'Microsoft Sans Serif' /d 'Liberation Sans' /f >/dev/null
# No sound card here: wine is run with HOME=$PWD/.audiohome, whose ALSA device plays into nothing.
mkdir -p .audiohome && printf 'pcm.!default { type null }\n' > .audiohome/.asoundrc
