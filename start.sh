#!/usr/bin/env bash
# Starts FirstInfoView under Mono with stubs/ first on PATH. The Mono runtime runs under the
# program's own name (a copy of the mono binary beside the exe), as the process is named on
# Windows, so the start-up lock can tell that an instance is already running.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bin="$here/src/bin/Release/net48"
[ -x "$bin/FirstInfoView" ] || cp "$(readlink -f "$(command -v mono)")" "$bin/FirstInfoView"
export PATH="$here/stubs:$PATH" MONO_IOMAP=all
exec "$bin/FirstInfoView" "$bin/FirstInfoView.exe" "$@"
