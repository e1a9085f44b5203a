#!/usr/bin/env bash
# 用替身启动：先起 stubs/Server（平台 + 云端替身），再用 Mono 跑主程序；参数原样交给主程序（如 --selftest）。
# 没有 X 显示时在 xvfb-run 里跑。
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PgyBd.sln -nologo -v q
mono stubs/Server/bin/Debug/net48/PgyBd.StubServer.exe --platform http://127.0.0.1:5801/ --cloud http://127.0.0.1:5802/ &
stub=$!
trap 'kill $stub 2>/dev/null' EXIT
sleep 1
run=""
[ -n "${DISPLAY:-}" ] || run="xvfb-run -a"
$run mono 001_PgyBdApp/bin/Debug/net48/PgyBd.App.exe "$@"
