#!/bin/bash
# Starts the program as an install would: setup, seed, build, the connection files
# (msclient.xml beside the program, ms.xml in the folder of the database path), then the run.
# Usage: bash stubs/start.sh [yyyy-MM-dd|...]   (an argument makes it an index run)
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
source "$root/stubs/setup.sh"
mariadb "$MD_DB" < "$root/stubs/seed.sql"
dotnet build "$root/src/MSMeterDue.csproj" -c Release -nologo -v q >/dev/null
bin="$root/src/bin/Release/net48"
mkdir -p "$MD_VAR/data"
cat > "$bin/msclient.xml" <<XML
<?xml version="1.0"?>
<settings><config><database>$MD_DB</database><server>127.0.0.1</server><path>$MD_VAR/data/meterdue.mdf</path></config></settings>
XML
key=$(sed -n 's/.*key="SecurityKey" value="\([^"]*\)".*/\1/p' "$bin/MSMeterDue.exe.config")
cipher=$(printf %s "$MD_PASSWORD" | openssl enc -des-ede -nosalt -base64 -K "$(printf %s "$key" | md5sum | cut -d' ' -f1)")
cat > "$MD_VAR/data/ms.xml" <<XML
<?xml version="1.0"?>
<settings><connectionString><user>$MD_USER</user><password>$cipher</password></connectionString></settings>
XML
sed -i 's|key="RelayUrl" value="[^"]*"|key="RelayUrl" value="http://127.0.0.1:8025/emails/send"|' "$bin/MSMeterDue.exe.config"
cd "$bin"
MONO_IOMAP=all xvfb-run -a mono MSMeterDue.exe "$@" </dev/null
