# Sourced by the start and test scripts: starts the hosts the program talks to, on 127.0.0.1.
# Each start function adds the pid it started to HOST_PIDS; stop_hosts ends them.
HOST_PIDS=""

# The FTP mid tier: Debian's vsftpd, anonymous, with the folders toVisma and toBribera under DIR/ftp.
start_ftp() {
  local dir=$1 port=$2
  mkdir -p "$dir/ftp/toVisma" "$dir/ftp/toBribera" "$dir/ftp-empty"
  chown ftp "$dir/ftp/toVisma" "$dir/ftp/toBribera"
  chmod 555 "$dir/ftp"
  cat > "$dir/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$port
background=NO
anonymous_enable=YES
no_anon_password=YES
local_enable=NO
write_enable=YES
anon_upload_enable=YES
anon_other_write_enable=YES
anon_umask=022
anon_root=$dir/ftp
secure_chroot_dir=$dir/ftp-empty
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
CONF
  vsftpd "$dir/vsftpd.conf" >"$dir/vsftpd.out" 2>&1 &
  HOST_PIDS="$HOST_PIDS $!"
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && return 0; sleep 0.2; done
  echo "vsftpd did not start:" >&2; cat "$dir/vsftpd.out" >&2; return 1
}

# The central server's stand-in (stubs/Central), with its seed articles.
start_central() {
  local dir=$1 port=$2 bin=stubs/Central/bin/Debug/net48
  mono $bin/Central.exe http://127.0.0.1:$port isu central-stand-in $bin/articles.txt >"$dir/central.out" 2>&1 &
  HOST_PIDS="$HOST_PIDS $!"
  for i in $(seq 50); do grep -q "Central stand-in at" "$dir/central.out" && return 0; sleep 0.2; done
  echo "The central stand-in did not start:" >&2; cat "$dir/central.out" >&2; return 1
}

stop_hosts() {
  [ -n "$HOST_PIDS" ] && kill $HOST_PIDS 2>/dev/null
  HOST_PIDS=""
}
