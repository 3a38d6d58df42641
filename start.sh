#!/usr/bin/env bash
# Builds Updater.exe and the stand-ins of stubs/, serves stubs/update-server on localhost:18080 as the
# update server, records installed version 1.0 as the installer would (when none is recorded yet),
# runs `mono Updater.exe` from its output folder, and stops the server when Updater exits.
set -e
cd "$(dirname "$0")"
dotnet build src/Updater -o out -nologo -v q
mcs -nologo -out:stubs/update-server/update.exe stubs/StandIn.cs
cp stubs/update-server/update.exe out/i-BuddyManager.exe
python3 -m http.server 18080 --bind 127.0.0.1 --directory stubs/update-server >/dev/null 2>&1 &
trap 'kill $!' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; do sleep 0.2; done
csharp -e 'if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\MotorBuddy", "Version", null) == null) Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\MotorBuddy", "Version", "1.0");'
cd out
mono Updater.exe
