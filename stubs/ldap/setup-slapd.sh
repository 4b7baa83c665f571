#!/usr/bin/env bash
# Stand-in for: the Active Directory domain controller that Operations/LDAPService.cs queries
# (domain host enumeration). Installs Debian's OpenLDAP server (slapd) and ldap-utils,
# and builds a small directory, dc=example,dc=local, served on 127.0.0.1 only.
#
# Run as root on Debian: bash stubs/ldap/setup-slapd.sh
# Re-runnable: every run stops the slapd this script started before, throws away the previous
# configuration and database, and builds both again from the LDIF below, so each run ends with
# the same directory.
#
# Environment (all optional):
#   LDAP_PORT      port slapd listens on at 127.0.0.1 (default 389)
#   LDAP_ADMIN_PW  password of the root DN cn=admin,dc=example,dc=local (default adminpass)
#   LDAP_USER_PW   password of the account uid=scanner,ou=People,dc=example,dc=local (default scannerpass)
#
# AD has no place in slapd's schemas, so the computers are held with schemas slapd ships
# (cosine), and stubs/System.DirectoryServices maps the AD names onto them:
#   AD objectCategory=computer  ->  objectClass=device          (cosine)
#   AD dNSHostName              ->  associatedDomain             (cosine domainRelatedObject,
#                                    "DNS host names associated with an object", RFC 4524)
#   AD name                     ->  the value of the entry's RDN (cn)
#
# The directory it creates:
#   dc=example,dc=local                          (dcObject, organization)
#     ou=People      uid=scanner                 (account, simpleSecurityObject: the user the
#                                                 poller binds as: "scanner", "EXAMPLE\scanner",
#                                                 "scanner@example.local" or the full DN)
#     ou=Computers   cn=HOST01  host01.example.local
#                    cn=HOST02  host02.example.local
#                    cn=HOST03  (no DNS name: the (dNSHostName=*) filter leaves it out)
#     ou=Sales       cn=SALES01 sales01.example.local
#       ou=Web       cn=WEB01   web01.example.local (nested OU: the OU filter "Sales" skips it)
#     ou=Printers    cn=PRN01   prn01.example.local, but an organizationalRole, not a device:
#                                 not a computer, so it is left out
#
# Access: as in Debian's default, anyone may read everything but userPassword, so that the
# stand-in can look an account name up before it binds; a bind checks the password.
set -euo pipefail

LDAP_PORT="${LDAP_PORT:-389}"
LDAP_ADMIN_PW="${LDAP_ADMIN_PW:-adminpass}"
LDAP_USER_PW="${LDAP_USER_PW:-scannerpass}"
SUFFIX="dc=example,dc=local"
CONF_DIR=/etc/ldap/slapd.d
DB_DIR=/var/lib/ldap
RUN_DIR=/var/run/slapd
PID_FILE="$RUN_DIR/slapd.pid"

if [ "$(id -u)" != 0 ]; then
    echo "setup-slapd.sh: run as root" >&2
    exit 1
fi

# 1. Install, telling the package not to build a configuration of its own (this script builds it).
if [ ! -x /usr/sbin/slapd ] || ! command -v ldapsearch >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    echo "slapd slapd/no_configuration boolean true" | debconf-set-selections
    apt-get update
    apt-get install -y slapd ldap-utils
fi
SLAPD=/usr/sbin/slapd

# 2. Stop a slapd started before (by this script, or by the package's init script).
stop_slapd() {
    local pid
    if [ -f "$PID_FILE" ]; then
        pid="$(cat "$PID_FILE" 2>/dev/null || true)"
        if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
            kill "$pid"
            for _ in $(seq 1 50); do
                kill -0 "$pid" 2>/dev/null || break
                sleep 0.1
            done
            kill -0 "$pid" 2>/dev/null && kill -9 "$pid" || true
        fi
        rm -f "$PID_FILE"
    fi
}
stop_slapd
if command -v service >/dev/null 2>&1 && [ -x /etc/init.d/slapd ]; then
    service slapd stop >/dev/null 2>&1 || true
fi

# Anyone who starts slapd through its init script later gets the same loopback-only listeners.
if [ -f /etc/default/slapd ]; then
    sed -i "s|^SLAPD_SERVICES=.*|SLAPD_SERVICES=\"ldap://127.0.0.1:${LDAP_PORT}/ ldapi:///\"|" /etc/default/slapd
fi

# 3. Configuration (cn=config) and database, built from scratch.
WORK="$(mktemp -d)"
trap 'rm -rf "$WORK"' EXIT
ADMIN_HASH="$(slappasswd -s "$LDAP_ADMIN_PW")"
USER_HASH="$(slappasswd -s "$LDAP_USER_PW")"

cat >"$WORK/config.ldif" <<EOF
dn: cn=config
objectClass: olcGlobal
cn: config
olcPidFile: $PID_FILE
olcArgsFile: $RUN_DIR/slapd.args
olcLogLevel: none

dn: cn=module{0},cn=config
objectClass: olcModuleList
cn: module{0}
olcModulePath: /usr/lib/ldap
olcModuleLoad: back_mdb

dn: cn=schema,cn=config
objectClass: olcSchemaConfig
cn: schema

include: file:///etc/ldap/schema/core.ldif

include: file:///etc/ldap/schema/cosine.ldif

include: file:///etc/ldap/schema/nis.ldif

include: file:///etc/ldap/schema/inetorgperson.ldif

dn: olcDatabase={-1}frontend,cn=config
objectClass: olcDatabaseConfig
objectClass: olcFrontendConfig
olcDatabase: {-1}frontend
olcSizeLimit: unlimited

dn: olcDatabase={0}config,cn=config
objectClass: olcDatabaseConfig
olcDatabase: {0}config
olcAccess: {0}to * by dn.exact=gidNumber=0+uidNumber=0,cn=peercred,cn=external,cn=auth manage by * break

dn: olcDatabase={1}mdb,cn=config
objectClass: olcDatabaseConfig
objectClass: olcMdbConfig
olcDatabase: {1}mdb
olcDbDirectory: $DB_DIR
olcSuffix: $SUFFIX
olcRootDN: cn=admin,$SUFFIX
olcRootPW: $ADMIN_HASH
olcDbIndex: objectClass eq
olcDbIndex: cn,uid eq
olcDbIndex: associatedDomain pres,eq
olcDbMaxSize: 268435456
olcAccess: {0}to attrs=userPassword by self write by anonymous auth by * none
olcAccess: {1}to * by * read
EOF

cat >"$WORK/data.ldif" <<EOF
dn: $SUFFIX
objectClass: dcObject
objectClass: organization
dc: example
o: Example

dn: cn=admin,$SUFFIX
objectClass: organizationalRole
cn: admin
description: directory administrator (the root DN)

dn: ou=People,$SUFFIX
objectClass: organizationalUnit
ou: People

dn: uid=scanner,ou=People,$SUFFIX
objectClass: account
objectClass: simpleSecurityObject
uid: scanner
description: account the poller binds as for domain discovery
userPassword: $USER_HASH

dn: ou=Computers,$SUFFIX
objectClass: organizationalUnit
ou: Computers

dn: cn=HOST01,ou=Computers,$SUFFIX
objectClass: device
objectClass: domainRelatedObject
cn: HOST01
associatedDomain: host01.example.local
description: workstation

dn: cn=HOST02,ou=Computers,$SUFFIX
objectClass: device
objectClass: domainRelatedObject
cn: HOST02
associatedDomain: host02.example.local
description: workstation

dn: cn=HOST03,ou=Computers,$SUFFIX
objectClass: device
cn: HOST03
description: computer without a DNS host name

dn: ou=Sales,$SUFFIX
objectClass: organizationalUnit
ou: Sales

dn: cn=SALES01,ou=Sales,$SUFFIX
objectClass: device
objectClass: domainRelatedObject
cn: SALES01
associatedDomain: sales01.example.local

dn: ou=Web,ou=Sales,$SUFFIX
objectClass: organizationalUnit
ou: Web

dn: cn=WEB01,ou=Web,ou=Sales,$SUFFIX
objectClass: device
objectClass: domainRelatedObject
cn: WEB01
associatedDomain: web01.example.local

dn: ou=Printers,$SUFFIX
objectClass: organizationalUnit
ou: Printers

dn: cn=PRN01,ou=Printers,$SUFFIX
objectClass: organizationalRole
objectClass: domainRelatedObject
cn: PRN01
associatedDomain: prn01.example.local
description: has a DNS name but is no computer (not objectClass=device)
EOF

rm -rf "$CONF_DIR" "$DB_DIR"
mkdir -p "$CONF_DIR" "$DB_DIR" "$RUN_DIR"
slapadd -n 0 -F "$CONF_DIR" -l "$WORK/config.ldif"
slapadd -n 1 -F "$CONF_DIR" -l "$WORK/data.ldif"
chown -R openldap:openldap "$CONF_DIR" "$DB_DIR" "$RUN_DIR"

# 4. Start it on the loopback address only (plus the local socket for root's ldapi:/// EXTERNAL).
"$SLAPD" -h "ldap://127.0.0.1:${LDAP_PORT}/ ldapi:///" -u openldap -g openldap -F "$CONF_DIR"

for _ in $(seq 1 50); do
    if ldapsearch -x -LLL -H "ldap://127.0.0.1:${LDAP_PORT}" -b "$SUFFIX" -s base dn >/dev/null 2>&1; then
        echo "slapd is serving $SUFFIX on ldap://127.0.0.1:${LDAP_PORT} (pid $(cat "$PID_FILE"))"
        exit 0
    fi
    sleep 0.2
done
echo "setup-slapd.sh: slapd did not answer on 127.0.0.1:${LDAP_PORT}" >&2
exit 1
