#!/usr/bin/env bash
# Makes the stand-in server's media (not committed) with ffmpeg: a few seconds of test video per id
# (.ts and HLS for live, .mp4 for films and episodes, one .mkv with "English" and "Português"
# subtitle tracks) and small PNG posters. Does nothing when they are already there.
set -euo pipefail
cd "$(dirname "$0")"
out=media
[ -f "$out/.done" ] && exit 0
mkdir -p "$out/logos"
video() { # file seconds tone [extra ffmpeg output options]
  ffmpeg -v error -y -f lavfi -i "testsrc2=size=426x240:rate=25:duration=$2" -f lavfi -i "sine=frequency=$3:duration=$2" \
    -c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac "${@:4}" "$out/$1"
}
for id in 101 102 103; do
  video "$id.ts" 20 $((id * 4))
  ffmpeg -v error -y -i "$out/$id.ts" -c copy -f hls -hls_time 4 -hls_list_size 0 -hls_playlist_type vod \
    -hls_segment_filename "$out/${id}_%d.ts" "$out/$id.m3u8"
done
for id in 202 203 301 302 303; do video "$id.mp4" 60 $((id * 2)) -movflags +faststart; done
video 201-plain.mkv 60 500
for s in $(seq 0 2 58); do
  printf '%d\n00:00:%02d,000 --> 00:00:%02d,900\nHello, this is the English track.\n\n' $((s + 1)) "$s" $((s + 1)) >> "$out/en.srt"
  printf '%d\n00:00:%02d,000 --> 00:00:%02d,900\nOlá, esta é a faixa em português.\n\n' $((s + 1)) "$s" $((s + 1)) >> "$out/pt.srt"
done
ffmpeg -v error -y -i "$out/201-plain.mkv" -i "$out/en.srt" -i "$out/pt.srt" -map 0 -map 1 -map 2 -c copy -c:s srt -disposition:s 0 \
  -metadata:s:s:0 language=eng -metadata:s:s:0 title=English \
  -metadata:s:s:1 language=por -metadata:s:s:1 title=Português "$out/201.mkv"
rm -f "$out/201-plain.mkv" "$out/en.srt" "$out/pt.srt"
colors=(101:steelblue 102:darkcyan 103:seagreen 201:darkorange 202:slateblue 203:firebrick 301:darkmagenta)
for c in "${colors[@]}"; do
  ffmpeg -v error -y -f lavfi -i "color=c=${c#*:}:s=200x300" -frames:v 1 "$out/logos/${c%%:*}.png"
done
touch "$out/.done"
