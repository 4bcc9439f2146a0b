#!/bin/sh
# Stand-in for the box's VPN user check: accepts the user and password that openvpn writes to the file $1
# when users.txt (beside this script, lines "user:password") holds them.
user=$(sed -n 1p "$1")
password=$(sed -n 2p "$1")
grep -qxF "$user:$password" "$(dirname "$0")/users.txt"
