#!/usr/bin/env bash
# Starts the launcher from a stand-in install. Unless present, it lays out under $LAUNCHER_ROOT
# (default run/LastWar): app-1.0.0/ with the built launcher and the game stand-in,
# packages/LastWar-1.0.0-full.nupkg holding those files and packages/RELEASES listing it. It makes
# $HOME/Desktop if missing, then runs app-1.0.0/MyApp with the given arguments from the install root.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
root=${LAUNCHER_ROOT:-$repo/run/LastWar}
if [ ! -d "$root/app-1.0.0" ]; then
  dotnet build "$repo/MyApp/MyApp.csproj" -o "$root/app-1.0.0" -v quiet -nologo -clp:ErrorsOnly\;NoSummary
  cp "$repo/stubs/game/LastWar.exe" "$root/app-1.0.0/"
  dotnet run "$repo/stubs/pack-release.cs" -- "$root/app-1.0.0" "$root/packages" LastWar 1.0.0
fi
mkdir -p "$HOME/Desktop"
cd "$root"
exec "$root/app-1.0.0/MyApp" "$@"
