# RIFT archive bridge, run on the server by RemoteArchiveSession as
# /usr/bin/python3 -I -c <this> ROOT gzip|plain (stdlib only, GNU tar and gzip from /usr/bin).
# stdin: a big-endian u32 length and that many bytes of NUL-terminated member names relative to
# ROOT, parents before children; then one byte 6 acknowledging each frame.
# stdout: the USTAR archive of exactly those members, in that order (gzip -1 when asked), cut in
# frames of a u32 length and at most 256 KiB, each sent after the previous one is acknowledged;
# a zero length ends them. Then a u32 count and one 49-byte record per member: directory flag,
# i64 size, i64 modified Unix seconds, SHA-256 of the bytes sent (zeros for a directory).
# Links and special files are refused, and a member that changed while it was read fails the run.
import hashlib, os, stat, struct, subprocess, sys, threading

FRAME = 262144
inp, out = sys.stdin.buffer, sys.stdout.buffer


def fail(message):
    sys.stderr.write("rift-archive: %s\n" % message)
    sys.stderr.flush()
    os._exit(1)


def read(count):
    data = inp.read(count)
    if len(data) != count:
        fail("input ended")
    return data


class Frames:
    def __init__(self):
        self.buffer = bytearray()

    def write(self, data):
        self.buffer += data
        while len(self.buffer) >= FRAME:
            self.send(FRAME)

    def send(self, count):
        out.write(struct.pack(">I", count) + self.buffer[:count])
        out.flush()
        del self.buffer[:count]
        if read(1) != b"\x06":
            fail("frame not acknowledged")

    def close(self):
        if self.buffer:
            self.send(len(self.buffer))


def main():
    root, mode = sys.argv[1], sys.argv[2]
    if mode not in ("gzip", "plain"):
        fail("unknown mode")
    size, = struct.unpack(">I", read(4))
    if size > 8 << 20:
        fail("manifest too large")
    names = read(size).split(b"\0")
    if names.pop() != b"" or not 0 < len(names) <= 100000 or len(set(names)) != len(names):
        fail("bad manifest")
    rootfd = os.open(root, os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW)
    os.fchdir(rootfd)
    directories, before = set(), []
    for name in names:
        parts = name.decode("utf-8").split("/")
        parent = name.rpartition(b"/")[0]
        if any(p in ("", ".", "..") for p in parts) or parent and parent not in directories:
            fail("bad member name")
        # Every parent was checked as a real directory first, so no link is followed on the way.
        st = os.lstat(name, dir_fd=rootfd)
        if stat.S_ISDIR(st.st_mode):
            directories.add(name)
        elif not stat.S_ISREG(st.st_mode):
            fail("link or special file refused: %r" % name)
        before.append(st)
    listing = os.memfd_create("rift-names")
    os.write(listing, b"\0".join(names) + b"\0")
    os.lseek(listing, 0, 0)
    env = {"PATH": "/usr/bin:/bin", "LC_ALL": "C"}
    tar = subprocess.Popen(["/usr/bin/tar", "--create", "--file=-", "--format=ustar", "--no-recursion",
                            "--hard-dereference", "--null", "--verbatim-files-from", "--no-unquote",
                            "--files-from=-"], stdin=listing, stdout=subprocess.PIPE, env=env)
    frames = Frames()
    sink = frames.write
    if mode == "gzip":
        gz = subprocess.Popen(["/usr/bin/gzip", "-1", "-n", "-c"], stdin=subprocess.PIPE,
                              stdout=subprocess.PIPE, env=env)

        def pump():
            try:
                while chunk := gz.stdout.read1(65536):
                    frames.write(chunk)
                frames.close()
            except BaseException as error:
                fail(error)
        pumping = threading.Thread(target=pump)
        pumping.start()
        sink = gz.stdin.write

    def take(count):
        data = tar.stdout.read(count)
        if len(data) != count:
            fail("tar output ended early")
        sink(data)
        return data

    hashes = []
    for index, name in enumerate(names):
        header = take(512)
        kind = header[156:157]
        full = header[:100].split(b"\0")[0]
        prefix = header[345:500].split(b"\0")[0]
        if prefix:
            full = prefix + b"/" + full
        if header[257:263] != b"ustar\0" or kind not in (b"0", b"\0", b"5") or any(header[157:257]):
            fail("link or special file refused: %r" % name)
        if full.rstrip(b"/") != name or (kind == b"5") != (name in directories):
            fail("unexpected archive member: %r" % full)
        digest = hashlib.sha256()
        size = remaining = int(header[124:136].replace(b"\0", b" ").strip() or b"0", 8)
        if size != (0 if kind == b"5" else before[index].st_size):
            fail("source changed: %r" % name)
        while remaining:
            data = take(min(remaining, FRAME))
            digest.update(data)
            remaining -= len(data)
        take(-size % 512)
        hashes.append(bytes(32) if kind == b"5" else digest.digest())
    if any(take(1024)):
        fail("archive end missing")
    # The record padding after the end blocks stays behind: the archive is exactly its blocks.
    if any(tar.stdout.read()) or tar.wait() != 0:
        fail("tar failed")
    if mode == "gzip":
        gz.stdin.close()
        pumping.join()
        if gz.wait() != 0:
            fail("gzip failed")
    else:
        frames.close()
    records = []
    for name, old, digest in zip(names, before, hashes):
        st = os.lstat(name, dir_fd=rootfd)
        if (st.st_dev, st.st_ino, st.st_mode, st.st_size, st.st_mtime_ns) != (
                old.st_dev, old.st_ino, old.st_mode, old.st_size, old.st_mtime_ns):
            fail("source changed: %r" % name)
        records.append(struct.pack(">Bqq32s", stat.S_ISDIR(st.st_mode), st.st_size,
                                   st.st_mtime_ns // 1000000000, digest))
    out.write(struct.pack(">II", 0, len(records)) + b"".join(records))
    out.flush()


try:
    main()
except BaseException as error:
    fail(error)
