#!/usr/bin/env bash
# Stand-in for the Windows setup program, run after the build (as root); it can run again.
# It sets InstallPath to bin/ in Mono's registry through the real Registry API, makes the data
# folder that Conf.DataPath() names with the in, out, done and error folders of a default job,
# and maps kernel32.dll to bin/libkernel32.so for the assembly Worker, however it is started.
set -eu
bin=$(cd "$(dirname "$0")/../bin" && pwd)
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\BrivaZo Software\Web Video Machine\").SetValue(\"InstallPath\", \"$bin\");"
data=$(csharp -r:"$bin/Worker.exe" -e 'print(WindowsService.Conf.DataPath().Replace("\\", "/"));')
mkdir -p "$data/in" "$data/out" "$data/done" "$data/error"
mkdir -p /etc/mono/assemblies/Worker
echo "<configuration><dllmap dll=\"kernel32.dll\" target=\"$bin/libkernel32.so\"/></configuration>" > /etc/mono/assemblies/Worker/Worker.config
