#!/bin/sh
# Lays the build output out as an installation and starts the service under Mono:
#   run/Torritec/SyreRia/Service/            the service host (SyreRia.Service.exe)
#   run/Torritec/SyreRia/<version>/Service/  its module (SyreRia.Service.Windows.dll), libraries and Keys/ca.crt
#   run/Torritec/SyreRia/tapinstall.exe      the TAP driver tool (stand-in, stubs/tapinstall)
# Keys/ca.crt is the CA of the stand-in VPN server (stubs/VPNServer).
# Usage: run-service.sh [--layout-only DIR] [--service] [service arguments]
#   default:        starts "mono SyreRia.Service.exe --CONSOLE" from run/ (the folder that holds Torritec/)
#   --service:      starts it under mono-service instead (stop it with: kill "$(cat run/SyreRia.Service.lock)")
#   --layout-only:  only lays the installation out under DIR
set -e
top=$(cd "$(dirname "$0")" && pwd)
dir="$top/run"
mode=console
case "$1" in
	--layout-only) dir="$2"; mode=layout; shift 2 ;;
	--service) mode=service; shift ;;
esac
[ -f "$top/SyreRia.Service.Windows/bin/Debug/SyreRia.Service.Windows.dll" ] || dotnet build "$top/SyreRia.slnx"
version=$(sed -n 's|.*<FileVersion>\(.*\)</FileVersion>.*|\1|p' "$top/Directory.Build.props")
install="$dir/Torritec/SyreRia"
mkdir -p "$install/Service" "$install/$version/Service/Keys"
cp -r "$top/SyreRia.Service/bin/Debug/." "$install/Service/"
cp -r "$top/SyreRia.Service.Windows/bin/Debug/." "$install/$version/Service/"
cp "$top/stubs/VPNServer/ca.crt" "$install/$version/Service/Keys/ca.crt"
cp "$top/stubs/tapinstall/bin/Debug/tapinstall.exe" "$install/tapinstall.exe"
chmod +x "$install/tapinstall.exe"
[ "$mode" = layout ] && exit 0
cd "$dir"
if [ "$mode" = service ]; then
	# mono-service refuses to start while its lock file exists, and the service ends its process before
	# mono-service removes the lock: a lock whose service process is gone is removed first
	lock="$dir/SyreRia.Service.lock"
	if [ -f "$lock" ] && ! grep -qs SyreRia.Service.exe "/proc/$(cat "$lock")/cmdline"; then rm -f "$lock"; fi
	exec mono-service -l:"$lock" -d:"$dir" "$install/Service/SyreRia.Service.exe" "$@"
fi
exec mono "$install/Service/SyreRia.Service.exe" --CONSOLE "$@"
