#!/usr/bin/env bash
# Starts the installation tool as its users run it, with the stand-ins of stubs/ in place of what it drives:
# the download server (Python's http.server on 127.0.0.1, serving what this script prepares), SQL Server's setup
# programs, sqlservr, net.exe, and Windows sign-in (gss-ntlmssp with NTLM_USER_FILE).
# Everything a run keeps (registry, downloads, installed instance) lives in run/ at the root (RUN to move it).
#   --fresh    start from an empty run/ (no instance registered, nothing downloaded)
#   --install  install and start the SQLEXPRESS instance before the program opens
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN:-$root/run}
port=${PORT:-18080}
[[ " $* " == *" --fresh "* ]] && rm -rf "$run"

dotnet build "$root" -v q -nologo
mkdir -p "$run/bin" "$run/www" "$run/app"
cp "$root"/src/bin/Debug/net48/* "$run/app/"
cp "$root/stubs/net/bin/Debug/net48/net.exe" "$run/bin/"
cp "$root/stubs/setup/bin/Debug/net48/setup.exe" "$run/www/SQLEXPR_x64_ENU.exe"
cp "$root/stubs/setup/bin/Debug/net48/setup.exe" "$run/www/SSMS-Setup-ENU.exe"
python3 - "$run/www" <<'PY'
import io, sys, zipfile
database = io.BytesIO()
with zipfile.ZipFile(database, "w") as z:
    z.writestr("CORE.mdf", b"")
    z.writestr("CORE_log.ldf", b"")
with zipfile.ZipFile(sys.argv[1] + "/CORE Data Package.zip", "w") as z:
    z.writestr("Database/CORE.zip", database.getvalue())
PY
uri="http://127.0.0.1:$port"
sed -i "s|</configuration>|  <appSettings>\n    <add key=\"ServerUri\" value=\"$uri/SQLEXPR_x64_ENU.exe\" />\n    <add key=\"ManagerUri\" value=\"$uri/SSMS-Setup-ENU.exe\" />\n    <add key=\"DataUri\" value=\"$uri/CORE Data Package.zip\" />\n  </appSettings>\n</configuration>|" "$run/app/NORDATOInstaller.exe.config"

export MONO_REGISTRY_PATH="$run/registry" NTLM_USER_FILE="$run/ntlm.txt" PATH="$run/bin:$PATH"
echo "NORDATO:$(id -un):password" > "$NTLM_USER_FILE"
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$run/www" > "$run/http.log" 2>&1 &
trap 'kill $!; mono "$run/bin/net.exe" STOP "MSSQL\$SQLEXPRESS" > /dev/null 2>&1 || true' EXIT

cd "$run"
if [[ " $* " == *" --install "* ]] && [ ! -d "$run/registry/LocalMachine/software/microsoft/microsoft sql server/instance names" ]; then
  mono "$run/www/SQLEXPR_x64_ENU.exe" /QS /ACTION=INSTALL /IACCEPTSQLSERVERLICENSETERMS=TRUE /FEATURES=SQLENGINE /INSTANCENAME=SQLEXPRESS
else
  mono "$run/bin/net.exe" START "MSSQL\$SQLEXPRESS" 2> /dev/null || true
fi
mono "$run/app/NORDATOInstaller.exe"
