#!/bin/sh
# Installs, configures and starts Debian's INN (inn2) on 127.0.0.1:119 only, with a few groups
# for tries and tests. Run as root; safe to run again.
set -e
NEWSGROUPS="test.matahari it.test.matahari alt.binaries.test.matahari"
if [ ! -x /usr/lib/news/bin/rc.news ]; then
    export DEBIAN_FRONTEND=noninteractive
    # The package's own setup fails until inn.conf names a domain; it is finished below.
    apt-get install -y inn2 || true
fi
conf=/etc/news/inn.conf
set_key() { if grep -q "^$1:" $conf; then sed -i "s|^$1:.*|$1: $2|" $conf; else echo "$1: $2" >> $conf; fi; }
set_key domain localdomain
set_key pathhost news.localdomain
set_key bindaddress 127.0.0.1
dpkg --configure -a
if ! /usr/lib/news/bin/ctlinnd -t 5 mode >/dev/null 2>&1; then
    su news -s /bin/sh -c /usr/lib/news/bin/rc.news </dev/null >/dev/null 2>&1 || true
fi
for i in $(seq 1 30); do
    /usr/lib/news/bin/ctlinnd -t 5 mode >/dev/null 2>&1 && break
    sleep 1
done
for g in $NEWSGROUPS; do
    grep -q "^$g " /var/lib/news/active || /usr/lib/news/bin/ctlinnd newgroup "$g" y >/dev/null
done
echo "news server up on 127.0.0.1:119 with: $NEWSGROUPS"
