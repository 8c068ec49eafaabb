#!/usr/bin/env bash
# Builds and serves a copy of the site (./start.sh) from a temporary folder with data made here,
# then checks both pages over HTTP, signed in through the stand-in stubs/login.aspx.
cd "$(dirname "$0")/.."
site=http://127.0.0.1:8080
if curl -s -o /dev/null "$site"; then echo "127.0.0.1:8080 is in use: stop the site first."; exit 1; fi
tmp=$(mktemp -d)
cp -r backend.csproj web.config nginx.conf start.sh src stubs "$tmp"

# Data: the parameter "news" names ~/files/news/, which holds a 3x2 PNG, a 2 KB text file and a 5 KB file
# of other dates; content 5 has two stored files, the newer one three bytes that are no text.
news="$tmp/files/news"
mkdir -p "$news" "$tmp/App_Data"
png=iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==
base64 -d <<< "$png" > "$news/pic.png"
head -c 2048 /dev/zero | tr '\0' n > "$news/notes.txt"
head -c 5120 /dev/zero > "$news/big.dat"
touch -d 2020-01-01 "$news/notes.txt"; touch -d 2021-01-01 "$news/big.dat"; touch -d 2022-01-01 "$news/pic.png"
printf '\x00\xff\x10' > "$tmp/new.bin"
sqlite3 "$tmp/App_Data/backend.db" < stubs/schema.sql
sqlite3 "$tmp/App_Data/backend.db" "insert into parameters values ('news', '~/files/news/');
  insert into newsroom_files (newsroom_content_id, name, data, content_type) values
    (5, 'old.txt', cast('old' as blob), 'text/plain'), (6, 'other.txt', cast('other' as blob), 'text/plain'),
    (5, 'new.bin', readfile('$tmp/new.bin'), 'application/x-test');"

"$tmp/start.sh" > "$tmp/site.log" 2>&1 &
server=$!
trap 'kill $server; wait $server; rm -rf "$tmp"' EXIT

passed=0; failed=0
check() { # name, expected, actual
    if [ "$2" == "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: expected [$2], got [$3]"; fi
}
get() { curl -s -b "$tmp/jar" -c "$tmp/jar" "$site$1"; }
header() { grep -i "^$1:" <<< "$headers" | cut -d' ' -f2- | tr -d '\r'; }
list="/src/api_fe/apifilelist.aspx"
upfile="/src/api_fe/api_feapiupfile.aspx"

for i in $(seq 120); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "$site$list")" == 200 ] && break
    kill -0 $server 2>/dev/null || break
    sleep 1
done

# Without a session
check "list, not signed in" "[]" "$(get "$list?name=news")"
check "download, not signed in" "La sesión ha finalizado, por favor vuelva a loguearse." "$(get "$upfile?name=nr_table_download&ci=5")"

get "/stubs/login.aspx?user=tester" > /dev/null

# List: sort, direction, filter; no parameter
names() { get "$list?name=news&$1" | grep '"Name"' | cut -d'"' -f4 | tr '\n' ' '; }
check "list by name" "big.dat notes.txt pic.png " "$(names "")"
check "list by extension" "big.dat pic.png notes.txt " "$(names "sort=e")"
check "list by length" "pic.png notes.txt big.dat " "$(names "sort=l")"
check "list by last write" "notes.txt big.dat pic.png " "$(names "sort=w")"
check "list by name, descending" "pic.png notes.txt big.dat " "$(names "sort=n&direction=d")"
check "list filtered" "notes.txt " "$(names "filter=NOTES")"
check "list, no name" "[]" "$(get "$list")"
check "list, unknown name" "[]" "$(get "$list?name=nothing")"

# fileExist
check "exists" "Y" "$(get "$list?name=news&type=fileExist&filename=pic.png")"
check "exists, missing" "N" "$(get "$list?name=news&type=fileExist&filename=none.png")"
check "exists, out of the folder" "N" "$(get "$list?name=news&type=fileExist&filename=../../web.config")"

# filedata
check "filedata, image" "$png" "$(get "$list?name=news&type=filedata&filename=pic.png")"
check "filedata, text" "No image file specified." "$(get "$list?name=news&type=filedata&filename=notes.txt")"
check "filedata, missing" "File not found." "$(get "$list?name=news&type=filedata&filename=none.png")"

# fileinfo
check "fileinfo, image" '[{"Height":2,"Width":3,"Size":0,"Extension":".png"}]' \
    "$(get "$list?name=news&type=fileinfo&filename=pic.png" | tr -d ' \r\n')"
check "fileinfo, text" '[{"Height":0,"Width":0,"Size":0,"Extension":null}]' \
    "$(get "$list?name=news&type=fileinfo&filename=notes.txt" | tr -d ' \r\n')"

# preview
check "preview, image" "$png" "$(get "$list?name=news&type=preview&filename=pic.png")"
headers=$(curl -s -b "$tmp/jar" -D - -o "$tmp/preview" "$site$list?name=news&type=preview&filename=notes.txt")
check "preview, text is an attachment" "attachment; filename=notes.txt" "$(header Content-Disposition)"
check "preview, text body" "same" "$(cmp -s "$tmp/preview" "$news/notes.txt" && echo same)"

# Download: the newest file of the content
headers=$(curl -s -b "$tmp/jar" -D - -o "$tmp/download" "$site$upfile?name=nr_table_download&ci=5")
check "download, name" "attachment; filename=new.bin" "$(header Content-Disposition)"
check "download, type" "application/x-test" "$(header Content-Type)"
check "download, bytes" "same" "$(cmp -s "$tmp/download" "$tmp/new.bin" && echo same)"
check "download, no name" "Locación no localizada." "$(get "$upfile?ci=5")"

[ $failed == 0 ] || tail -n 20 "$tmp/site.log"
echo "$passed passed, $failed failed"
[ $failed == 0 ]
