#!/usr/bin/env bash
# Starts EasyVoice on this machine with its stand-ins: builds it, puts libuser32.so (the user32
# stand-in) beside the program, serves the model downloads from 127.0.0.1 (the stand-in for the
# model servers) and runs the program on $DISPLAY; the server stops when the program exits.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/EasyVoice.App/bin/Debug/net48
dotnet build "$root/EasyVoice.App/EasyVoice.App.csproj" -nologo -v q
gcc -shared -fPIC -o "$out/libuser32.so" "$root/stubs/user32.c"

# Small files under the catalog's file names; kept between runs, so touching one offers an update.
served=$root/stubs/served
mkdir -p "$served/vosk-model-small-ru-0.22"
[ -f "$served/ggml-base.bin" ] || printf 'ggml' >"$served/ggml-base.bin"
if [ ! -f "$served/vosk-model-small-ru-0.22.zip" ]; then
  echo 'stand-in model' >"$served/vosk-model-small-ru-0.22/README"
  (cd "$served" && python3 -m zipfile -c vosk-model-small-ru-0.22.zip vosk-model-small-ru-0.22/)
fi
port=${EASYVOICE_MIRROR_PORT:-8765}
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$served" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
export EASYVOICE_MODEL_MIRROR=http://127.0.0.1:$port

arch=linux-x64
[ "$(uname -m)" = aarch64 ] && arch=linux-arm64
export LD_LIBRARY_PATH=$out/runtimes/$arch${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
cd "$out"
mono EasyVoice.App.exe
