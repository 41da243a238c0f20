# Starts the stand-ins for the Windows pieces that Mono does not run: a local Kerberos realm
# (HBS.TEST, Debian's krb5-kdc and krb5-user) for Windows sign-in, the SQL Server stand-in
# (stubs/SqlServer) on 127.0.0.1:1433, serving the SQLite databases in $SQLSERVER_DATA, and
# the mail server stand-in (stubs/smtpd.py) on 127.0.0.1:587, printing each message to $SMTPD_LOG.
# The mail server's certificate, made anew each start, is trusted in a Mono certificate store of
# its own ($XDG_CONFIG_HOME/.mono); its one account, the one SendMail signs in with, is in
# $SMTPD_ACCOUNTS. The realm's files live in $TORRELOR_STUBS/krb5; the only change under /etc is
# the line "127.0.0.1 mail.mailer.example" in /etc/hosts, added when that name is not there yet.
#   . stubs/up.sh            starts them, exports KRB5_CONFIG, KRB5CCNAME, SQLSERVER_DATA, SMTPD_LOG,
#                            SMTPD_ACCOUNTS and XDG_CONFIG_HOME
#   bash stubs/up.sh CMD...  starts them, runs CMD with those settings, then stops them
# stop_stubs stops what it started.
STUBS_SOURCE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export TORRELOR_STUBS=${TORRELOR_STUBS:-/tmp/torrelor-stubs}
export SQLSERVER_DATA=${SQLSERVER_DATA:-$TORRELOR_STUBS/data}
export KRB5_CONFIG=$TORRELOR_STUBS/krb5/krb5.conf
export KRB5_KDC_PROFILE=$TORRELOR_STUBS/krb5/kdc.conf
export KRB5CCNAME=FILE:$TORRELOR_STUBS/krb5/ccache
export SMTPD_LOG=$TORRELOR_STUBS/smtpd.log
export SMTPD_ACCOUNTS=$TORRELOR_STUBS/smtpd.accounts
export XDG_CONFIG_HOME=$TORRELOR_STUBS/config
KDC_PORT=${KDC_PORT:-18088}

stop_stubs() {
    local pid
    for pid in "$TORRELOR_STUBS/krb5kdc.pid" "$TORRELOR_STUBS/sqlserver.pid" "$TORRELOR_STUBS/smtpd.pid"; do
        [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null
        rm -f "$pid"
    done
}

start_stubs() {
    local k=$TORRELOR_STUBS/krb5 i
    stop_stubs
    rm -rf "$k" && mkdir -p "$k" "$SQLSERVER_DATA" || return 1
    cat > "$KRB5_CONFIG" <<EOF
[libdefaults]
    default_realm = HBS.TEST
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
[realms]
    HBS.TEST = {
        kdc = 127.0.0.1:$KDC_PORT
    }
EOF
    cat > "$KRB5_KDC_PROFILE" <<EOF
[kdcdefaults]
    kdc_ports = $KDC_PORT
    kdc_tcp_ports = $KDC_PORT
[realms]
    HBS.TEST = {
        database_name = $k/principal
        key_stash_file = $k/stash
        acl_file = $k/kadm5.acl
    }
EOF
    touch "$k/kadm5.acl"
    kdb5_util create -s -r HBS.TEST -P stub-master > "$TORRELOR_STUBS/krb5.log" 2>&1 &&
    kadmin.local -q "addprinc -pw stub-password root" >> "$TORRELOR_STUBS/krb5.log" 2>&1 &&
    kadmin.local -q "addprinc -randkey MSSQLSvc/localhost" >> "$TORRELOR_STUBS/krb5.log" 2>&1 &&
    krb5kdc -P "$TORRELOR_STUBS/krb5kdc.pid" &&
    echo stub-password | kinit root > /dev/null || { echo "up.sh: Kerberos realm failed, see $TORRELOR_STUBS/krb5.log" >&2; return 1; }

    grep -q "[[:space:]]mail\.mailer\.example\b" /etc/hosts || echo "127.0.0.1 mail.mailer.example" >> /etc/hosts
    rm -rf "$XDG_CONFIG_HOME/.mono"
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=mail.mailer.example \
        -addext subjectAltName=DNS:mail.mailer.example -keyout "$TORRELOR_STUBS/mail.key" -out "$TORRELOR_STUBS/mail.pem" 2> /dev/null &&
    cert-sync --quiet --user "$TORRELOR_STUBS/mail.pem" > /dev/null || { echo "up.sh: mail server certificate failed" >&2; return 1; }
    echo "HeartBeat@mailer.example <SMTP_PASSWORD>" > "$SMTPD_ACCOUNTS"
    setsid /usr/bin/python3 -W ignore -u "$STUBS_SOURCE/smtpd.py" 127.0.0.1 587 "$TORRELOR_STUBS/mail.pem" "$TORRELOR_STUBS/mail.key" \
        "$SMTPD_ACCOUNTS" > "$SMTPD_LOG" 2>&1 < /dev/null &
    echo $! > "$TORRELOR_STUBS/smtpd.pid"

    dotnet build -v q -nologo "$STUBS_SOURCE/SqlServer/SqlServer.csproj" > "$TORRELOR_STUBS/build.log" 2>&1 ||
        { echo "up.sh: SQL Server stand-in did not build, see $TORRELOR_STUBS/build.log" >&2; return 1; }
    setsid mono "$STUBS_SOURCE/SqlServer/bin/Debug/net48/SqlServer.exe" "$SQLSERVER_DATA" > "$TORRELOR_STUBS/sqlserver.log" 2>&1 < /dev/null &
    echo $! > "$TORRELOR_STUBS/sqlserver.pid"
    for i in $(seq 50); do
        grep -q "stand-in on" "$TORRELOR_STUBS/sqlserver.log" && return 0
        sleep 0.2
    done
    echo "up.sh: SQL Server stand-in did not start, see $TORRELOR_STUBS/sqlserver.log" >&2
    return 1
}

if [ "${BASH_SOURCE[0]}" = "$0" ]; then
    start_stubs || { stop_stubs; exit 1; }
    trap stop_stubs EXIT
    "$@"
else
    start_stubs
fi
