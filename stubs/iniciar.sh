#!/usr/bin/env bash
# Compila y arranca el programa contra los sustitutos de stubs/: el servidor del SAT y de
# licencias (ServidorSat) en este equipo, y msedge.exe / explorer.exe de stubs/bin.
set -euo pipefail
raiz="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$raiz/DescargaMasivaCFDI.sln" -nologo -v q
bin="$raiz/src/bin/Debug/net48"
cp "$raiz/stubs/servidores.config" "$bin/"
prefijo="$(grep -o 'http://127\.0\.0\.1:[0-9]*/' "$raiz/stubs/servidores.config" | head -n 1)"
mono "$raiz/stubs/ServidorSat/bin/Debug/net48/ServidorSat.exe" "$prefijo" "$raiz/stubs/datos/cfdi" 2 &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
export PATH="$raiz/stubs/bin:$PATH"
cd "$bin"
if [ -n "${DISPLAY:-}" ]; then mono DescargaMasivaCFDI.exe; else xvfb-run -a mono DescargaMasivaCFDI.exe; fi
