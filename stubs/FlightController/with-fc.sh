#!/usr/bin/env bash
# Stand-in for a flight controller: runs a command in a private mount namespace in which the
# stand-in board (FlightControllerStandIn) can appear as /dev/ttyACM0 and mount its USB drive
# under /media. SerialPort.GetPortNames() lists /dev/<name> for each /sys/class/tty/<name> that
# has device/tty, so the namespace gets its own /sys/class/tty, /dev and /media (tmpfs); the
# host's are left untouched. Needs root (or CAP_SYS_ADMIN) and util-linux unshare.
#   with-fc.sh COMMAND...        the command starts the stand-in itself (the tests do)
#   with-fc.sh --fc COMMAND...   the stand-in runs beside the command (for the program)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
if [ -z "${GARDETRO_FC_NAMESPACE:-}" ]; then
    as_root=(); [ "$(id -u)" = 0 ] || as_root=(--map-root-user)
    exec env GARDETRO_FC_NAMESPACE=1 unshare --mount --propagation private "${as_root[@]}" "$here/with-fc.sh" "$@"
fi

host_dev="$(mktemp -d)"
mount --rbind /dev "$host_dev"
mount -t tmpfs -o mode=755 gardetro-dev /dev
for node in null zero full random urandom tty; do
    touch "/dev/$node"
    mount --bind "$host_dev/$node" "/dev/$node"
done
for dir in shm dri; do
    if [ -d "$host_dev/$dir" ]; then
        mkdir "/dev/$dir"
        mount --rbind "$host_dev/$dir" "/dev/$dir"
    fi
done
mkdir /dev/pts
# The namespace's own pseudo-terminals, which the stand-in opens through /dev/ptmx.
mount -t devpts -o newinstance,ptmxmode=0666,mode=0620 gardetro-pts /dev/pts
ln -s pts/ptmx /dev/ptmx
ln -s /proc/self/fd /dev/fd
ln -s /proc/self/fd/0 /dev/stdin
ln -s /proc/self/fd/1 /dev/stdout
ln -s /proc/self/fd/2 /dev/stderr
umount -l "$host_dev"
rmdir "$host_dev"
mount -t tmpfs gardetro-tty /sys/class/tty
mount -t tmpfs gardetro-media /media
touch /dev/.gardetro-fc

if [ "${1:-}" = "--fc" ]; then
    shift
    dotnet build "$here/FlightController.csproj" -v q -nologo >/dev/null
    dotnet run --no-build --project "$here/FlightController.csproj" &
    fc_pid=$!
    trap 'kill "$fc_pid"; wait "$fc_pid" || true' EXIT
    for _ in $(seq 150); do [ -e /dev/ttyACM0 ] && break; sleep 0.2; done
fi
"$@"
