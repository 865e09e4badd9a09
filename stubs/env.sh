# Sourced by start.sh and tests/run.sh: builds the launcher and the stand-ins where they are
# missing or older than their sources, then sets what a launcher run here needs.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
stubs=$root/stubs
launcher=$root/src/bin/Debug/net48/BombClash.exe
server=$stubs/updateserver/bin/Debug/net48/UpdateServer.exe

dotnet build -nologo -v q "$root/src/BombClash.csproj"
dotnet build -nologo -v q "$stubs/updateserver/UpdateServer.csproj"
mkdir -p "$stubs/bin"
[ "$stubs/bin/kernel32.so" -nt "$stubs/kernel32.c" ] || gcc -O2 -shared -fPIC -o "$stubs/bin/kernel32.so" "$stubs/kernel32.c" -ldl
[ "$stubs/bin/BombGame.exe" -nt "$stubs/game/game.c" ] || gcc -O2 -o "$stubs/bin/BombGame.exe" "$stubs/game/game.c"

# Stands in for Windows 10, which the launcher reads from Mono's registry.
csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("CurrentMajorVersionNumber", 10);'

# The launcher's settings point it at the stand-in server and its key.
export BOMBCLASH_UPDATE_URL=http://127.0.0.1:${BOMBCLASH_PORT:-8750}/
export BOMBCLASH_UPDATE_KEY=$(sed -n 's:.*<Modulus>\(.*\)</Modulus>.*:\1:p' "$stubs/updateserver/key.xml")
# kernel32.so and cmd.exe stand in for Windows' own.
export LD_PRELOAD=$stubs/bin/kernel32.so
export PATH=$stubs:$PATH
