#!/usr/bin/env bash
# Builds, once, the minimal shared FFmpeg 7.1 that FFmpeg.AutoGen 7.1.1 binds (libavcodec.so.61,
# libavformat.so.61, libavutil.so.59, libswscale.so.8, libswresample.so.5) from the source package
# of Debian 13 (trixie), and keeps the libraries in a cache outside the checkout; later runs find
# them there and do nothing. DraviZo.csproj copies them into ScreenRecorder/ beside its output.
# Run by build.sh, which provides apt_install. DRAVIZO_FFMPEG_CACHE overrides the cache folder.
set -euo pipefail

arch=$(uname -m | sed 's/x86_64/x64/; s/aarch64/arm64/')
cache=${DRAVIZO_FFMPEG_CACHE:-${XDG_CACHE_HOME:-$HOME/.cache}/dravizo-ffmpeg-7.1/$arch}
[ -e "$cache/libavcodec.so.61" ] && exit 0

# The compiler, make and dpkg-source; this also refreshes the package lists read below.
apt_install build-essential nasm

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"

# A deb-src entry for trixie on this machine's Debian mirror, in a private apt list so the
# system's sources stay as they are.
. /etc/os-release
mirror=$(apt-get indextargets --format '$(REPO_URI)' "Release: $VERSION_CODENAME" | head -n 1)
echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $mirror trixie main" >trixie.list
mkdir -p lists/partial
apt=(apt-get -qq -o Dir::Etc::SourceList="$work/trixie.list" -o Dir::Etc::SourceParts=/nonexistent
	-o Dir::State::Lists="$work/lists" -o Dir::Cache="$work" -o APT::Sandbox::User=root)
"${apt[@]}" update
"${apt[@]}" source ffmpeg >/dev/null

cd ffmpeg-7.1*/
./configure --prefix="$work/out" --enable-shared --disable-static --disable-programs --disable-doc \
	--disable-autodetect --disable-everything --disable-avdevice --disable-avfilter \
	--enable-decoder=h264 --enable-parser=h264 >configure.log || { tail -n 30 ffbuild/config.log; exit 1; }
make -j"$(nproc)" install >make.log 2>&1 || { tail -n 30 make.log; exit 1; }

mkdir -p "$cache"
# libavcodec last: its presence marks a complete cache.
for lib in avutil.so.59 swresample.so.5 swscale.so.8 avformat.so.61 avcodec.so.61; do
	cp -L "$work/out/lib/lib$lib" "$cache/lib$lib.part"
	mv "$cache/lib$lib.part" "$cache/lib$lib"
done
echo "FFmpeg $(basename "$PWD") built into $cache"
