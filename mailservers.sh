#!/usr/bin/env bash
# Installs Debian's dovecot (POP3, IMAP) and exim4 (SMTP) where they are missing, and starts them on
# 127.0.0.1 from a fresh state in the work folder, with the domain example.org and a few mail users.
# exim delivers into the maildirs that dovecot serves.
# Settings: MAILSERVERS_DIR (the work folder), POP3_PORT, IMAP_PORT, SMTP_PORT.
set -euo pipefail
W=${MAILSERVERS_DIR:-$(cd "$(dirname "$0")" && pwd)/.mailservers}
POP3_PORT=${POP3_PORT:-10110} IMAP_PORT=${IMAP_PORT:-10143} SMTP_PORT=${SMTP_PORT:-10025}
USERS="alice bob carol dave erin frank"
PASSWORD=secret

if [ ! -x /usr/lib/dovecot/imap ] || [ ! -x /usr/lib/dovecot/pop3 ] || ! command -v exim4 >/dev/null; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q dovecot-imapd dovecot-pop3d exim4-daemon-light
fi

# stop the instance started before
for pidfile in "$W/run/master.pid" "$W/exim/exim.pid"; do
  if [ -f "$pidfile" ]; then
    pid=$(cat "$pidfile")
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  fi
done
rm -rf "$W"
mkdir -p "$W/run" "$W/state" "$W/mail" "$W/exim"
chown Debian-exim:Debian-exim "$W/mail" "$W/exim"
for u in $USERS; do
  echo "$u:{PLAIN}$PASSWORD" >> "$W/passwd"
  echo "$u" >> "$W/users"
done

cat > "$W/dovecot.conf" <<CONF
base_dir = $W/run
state_dir = $W/state
log_path = $W/dovecot.log
protocols = imap pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_username_format = %Ln
first_valid_uid = 1
passdb {
  driver = passwd-file
  args = $W/passwd
}
userdb {
  driver = static
  args = uid=Debian-exim gid=Debian-exim home=$W/mail/%n
}
mail_location = maildir:$W/mail/%n
namespace inbox {
  inbox = yes
  separator = .
}
pop3_no_flag_updates = yes
pop3_uidl_format = %g
service imap-login {
  inet_listener imap {
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF

cat > "$W/exim.conf" <<CONF
primary_hostname = mail.example.org
qualify_domain = example.org
domainlist local_domains = example.org
daemon_smtp_ports = $SMTP_PORT
local_interfaces = 127.0.0.1
spool_directory = $W/exim
log_file_path = $W/exim/%slog
pid_file_path = $W/exim/exim.pid
exim_user = Debian-exim
exim_group = Debian-exim
keep_environment =
tls_advertise_hosts =
host_lookup =
rfc1413_hosts =
acl_smtp_rcpt = acl_check_rcpt
acl_smtp_vrfy = accept
smtp_accept_max_nonmail_hosts =

begin acl
acl_check_rcpt:
  accept domains = +local_domains
         verify = recipient
  deny   message = relay not permitted

begin routers
localuser:
  driver = accept
  domains = +local_domains
  local_parts = lsearch;$W/users
  transport = maildir_delivery

begin transports
maildir_delivery:
  driver = appendfile
  directory = $W/mail/\${lookup{\$local_part}lsearch,ret=key{$W/users}}
  maildir_format
  user = Debian-exim
  group = Debian-exim
CONF

# the daemons keep no hold on this script's output
dovecot -c "$W/dovecot.conf" </dev/null >>"$W/start.log" 2>&1 || { cat "$W/start.log"; exit 1; }
exim4 -C "$W/exim.conf" -bd </dev/null >>"$W/start.log" 2>&1 || { cat "$W/start.log"; exit 1; }
for port in "$POP3_PORT" "$IMAP_PORT" "$SMTP_PORT"; do
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
done
echo "POP3 127.0.0.1:$POP3_PORT, IMAP4 127.0.0.1:$IMAP_PORT, SMTP 127.0.0.1:$SMTP_PORT; users: $USERS (password $PASSWORD) @example.org; work folder $W"
