#!/usr/bin/env bash
# Avvia insieme gli stand-in (stubs/, https://localhost:5101) e l'esempio (https://localhost:5001).
# Crea e rende attendibile il certificato di sviluppo di Kestrel se manca; su Linux OpenSSL lo vede
# solo con la sua cartella in SSL_CERT_DIR (il comando lo segnala come errore parziale).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet dev-certs https --check --trust >/dev/null 2>&1 || dotnet dev-certs https --trust >/dev/null 2>&1 || true
export SSL_CERT_DIR="$HOME/.aspnet/dev-certs/trust:${SSL_CERT_DIR:-/etc/ssl/certs}"
dotnet build stubs/Stubs.csproj
dotnet build example/Example.csproj
dotnet run --no-build --project stubs &
trap 'kill $!' EXIT
dotnet run --no-build --project example
