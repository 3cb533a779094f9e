# RIFT upload bridge, run on the server by RemoteArchiveUploadSession as /usr/bin/python3 -I -c <this>
# (stdlib only, GNU tar from /usr/bin).
# stdin: a big-endian u32 length and a JSON manifest {Root, Target, Gzip, Members: [{Name,
# Directory, Size, Modified}]}, parents before children; after "RIFT_UPLOAD1\n" on stdout, frames
# of a u32 length and at most 256 KiB of USTAR archive (gzip when Gzip), each answered with byte
# 6, a zero length ending them (also answered); then a u32 count, one 49-byte record per member
# (directory flag, i64 size, i64 modified Unix seconds, SHA-256) and the byte 0x43.
# Every archive header must be the next manifest member (a file or a folder, never a link), and
# GNU tar extracts into a new private folder beside the target. Once every member there matches
# the manifest and its record, that folder becomes ROOT/TARGET in one renameat2 that never
# replaces an existing target, and "RIFT_COMMITTED1\n" follows. Any failure removes the folder.
import ctypes, hashlib, json, os, secrets, shutil, signal, stat, struct, subprocess, sys, zlib

FRAME = 262144
inp, out = sys.stdin.buffer, sys.stdout.buffer


def fail(message):
    raise SystemExit("rift-upload: %s" % message)


def read(count):
    data = inp.read(count)
    if len(data) != count:
        fail("input ended")
    return data


def chunks(compressed):
    # The archive bytes of each frame; a frame is acknowledged once its bytes have been used.
    inflate = zlib.decompressobj(31) if compressed else None
    while True:
        size, = struct.unpack(">I", read(4))
        if size > FRAME:
            fail("frame too large")
        data = read(size)
        if inflate:
            if inflate.eof and data:
                fail("data after the gzip end")
            data = inflate.decompress(data, 1 << 20)
            while data:
                yield data
                data = inflate.decompress(inflate.unconsumed_tail, 1 << 20)
            if inflate.unused_data:
                fail("data after the gzip end")
        elif data:
            yield data
        out.write(b"\x06")
        out.flush()
        if not size:
            if inflate and not inflate.eof:
                fail("gzip stream truncated")
            return


class Archive:
    def __init__(self, source):
        self.source, self.pending = source, b""

    def take(self, count):
        while len(self.pending) < count:
            self.pending += next(self.source, None) or fail("archive ended early")
        data, self.pending = self.pending[:count], self.pending[count:]
        return data


def number(field):
    return int(field.replace(b"\0", b" ").strip() or b"0", 8)


def main():
    size, = struct.unpack(">I", read(4))
    if size > 8 << 20:
        fail("manifest too large")
    manifest = json.loads(read(size))
    root, target, members = manifest["Root"], manifest["Target"], manifest["Members"]
    if target in ("", ".", "..") or "/" in target or "\0" in target or not 0 < len(members) <= 100000:
        fail("bad manifest")
    directories = set()
    for member in members:
        name, parent = member["Name"], member["Name"].rpartition("/")[0]
        if any(p in ("", ".", "..") for p in name.split("/")) or "\0" in name or name in directories \
                or parent and parent not in directories or member["Size"] < 0 or member["Modified"] < 0:
            fail("bad member %r" % name)
        if member["Directory"]:
            directories.add(name)
    rootfd = os.open(root, os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW)
    try:
        os.lstat(target, dir_fd=rootfd)
        fail("target exists")
    except FileNotFoundError:
        pass
    stage = ".rift-%s.riftpart" % secrets.token_hex(16)
    os.mkdir(stage, 0o700, dir_fd=rootfd)
    tar, published = None, False
    try:
        stagefd = os.open(stage, os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW, dir_fd=rootfd)
        os.fchdir(stagefd)
        tar = subprocess.Popen(["/usr/bin/tar", "--extract", "--file=-", "--no-same-owner",
                                "--warning=no-timestamp"], stdin=subprocess.PIPE,
                               env={"PATH": "/usr/bin:/bin", "LC_ALL": "C"})
        out.write(b"RIFT_UPLOAD1\n")
        out.flush()
        archive = Archive(chunks(manifest["Gzip"]))
        for member in members:
            header = archive.take(512)
            name = header[:100].split(b"\0")[0]
            prefix = header[345:500].split(b"\0")[0]
            if prefix:
                name = prefix + b"/" + name
            kind, size = header[156:157], number(header[124:136])
            if header[257:263] != b"ustar\0" or kind not in (b"0", b"\0", b"5") or any(header[157:257]) \
                    or name.rstrip(b"/").decode("utf-8") != member["Name"] or (kind == b"5") != member["Directory"] \
                    or size != (0 if member["Directory"] else member["Size"]) \
                    or number(header[136:148]) != member["Modified"]:
                fail("archive member does not match the manifest: %r" % name)
            tar.stdin.write(header)
            remaining = size + -size % 512
            while remaining:
                data = archive.take(min(remaining, FRAME))
                tar.stdin.write(data)
                remaining -= len(data)
        end = archive.take(1024)
        if any(end):
            fail("archive end missing")
        tar.stdin.write(end)
        tar.stdin.close()
        tail, data = 0, archive.pending
        while data is not None:
            tail += len(data)
            if any(data) or tail > 1 << 20:
                fail("unexpected data after the archive")
            data = next(archive.source, None)
        if tar.wait() != 0:
            fail("tar failed")
        count, = struct.unpack(">I", read(4))
        if count != len(members):
            fail("evidence count mismatch")
        records = [struct.unpack(">Bqq32s", read(49)) for _ in members]
        if read(1) != b"\x43":
            fail("missing evidence end")
        for member, (flag, size, modified, digest) in zip(members, records):
            st = os.lstat(member["Name"], dir_fd=stagefd)
            directory = stat.S_ISDIR(st.st_mode)
            if flag != member["Directory"] or directory != flag or not directory and not stat.S_ISREG(st.st_mode) \
                    or size != member["Size"] or modified != member["Modified"] \
                    or st.st_mtime_ns // 1000000000 != modified or not directory and st.st_size != size:
                fail("evidence mismatch: %r" % member["Name"])
            if not directory:
                fd = os.open(member["Name"], os.O_RDONLY | os.O_NOFOLLOW, dir_fd=stagefd)
                with os.fdopen(fd, "rb") as file:
                    if hashlib.file_digest(file, "sha256").digest() != digest:
                        fail("SHA-256 mismatch: %r" % member["Name"])
        libc = ctypes.CDLL(None, use_errno=True)
        # RENAME_NOREPLACE (1): an existing target makes the rename fail instead of being replaced.
        if libc.renameat2(rootfd, stage.encode(), rootfd, target.encode(), 1) != 0:
            fail("publish failed: %s" % os.strerror(ctypes.get_errno()))
        published = True
        out.write(b"RIFT_COMMITTED1\n")
        out.flush()
    finally:
        if not published:
            if tar and tar.poll() is None:
                tar.kill()
                tar.wait()
            os.fchdir(rootfd)
            shutil.rmtree(stage, dir_fd=rootfd, ignore_errors=True)


# A hangup or termination still runs the cleanup that removes the private folder.
signal.signal(signal.SIGHUP, lambda *_: fail("stopped"))
signal.signal(signal.SIGTERM, lambda *_: fail("stopped"))
main()
