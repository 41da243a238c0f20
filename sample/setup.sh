# Loads the sample settings for a trial start: the registry values (Mono's registry files) into
# $MONO_REGISTRY_PATH, the sample databases (src/Common/Schema plus the rows here) into
# $SQLSERVER_DATA, and creates each agency's clinical folder. Run after stubs/up.sh.
set -e
here=$(cd "$(dirname "$0")" && pwd)
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH}" "${SQLSERVER_DATA:?source stubs/up.sh first}"
mkdir -p "$MONO_REGISTRY_PATH" "$SQLSERVER_DATA"
cp -r "$here/registry/." "$MONO_REGISTRY_PATH/"
for db in HBSSoftware:Sys_Company NorthHH:Sys_System SouthHospice:Sys_System; do
    rm -f "$SQLSERVER_DATA/${db%%:*}.db"
    cat "$here/../src/Common/Schema/${db#*:}.sql" "$here/${db%%:*}.sql" | sqlite3 "$SQLSERVER_DATA/${db%%:*}.db"
done
for db in NorthHH SouthHospice; do
    mkdir -p "$(sqlite3 "$SQLSERVER_DATA/$db.db" "select Text from Sys_System where Description = 'sClinicalFolder'")"
done
