# RIFT compression probe, run on the server by RemoteArchiveSession.SampleCompressionAsync as
# /usr/bin/python3 -I -c <this> ROOT. stdin: a JSON array of 1 to 16 file names relative to ROOT.
# It reads at most 1 MiB in all from the start of those files, opening every part of each path
# without following links, compresses the sample with /usr/bin/gzip -1 as the archive bridge
# does, and prints one JSON object: SampleBytes, CompressedBytes, CpuSeconds (gzip's CPU time)
# and LoadPerCpu (the one-minute load average per CPU).
import json, os, resource, stat, subprocess, sys

names = json.loads(sys.stdin.buffer.read(65537))
if not isinstance(names, list) or not 0 < len(names) <= 16:
    sys.exit("rift-probe: bad sample list")
rootfd = os.open(sys.argv[1], os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW)
each, sample = (1 << 20) // len(names), bytearray()
for name in names:
    parts = name.split("/")
    if any(p in ("", ".", "..") for p in parts):
        sys.exit("rift-probe: bad sample name")
    folder = rootfd
    for part in parts[:-1]:
        folder = os.open(part, os.O_RDONLY | os.O_DIRECTORY | os.O_NOFOLLOW, dir_fd=folder)
    fd = os.open(parts[-1], os.O_RDONLY | os.O_NOFOLLOW | os.O_NONBLOCK, dir_fd=folder)
    if not stat.S_ISREG(os.fstat(fd).st_mode):
        sys.exit("rift-probe: not a regular file")
    with os.fdopen(fd, "rb") as file:
        sample += file.read(each)
used = resource.getrusage(resource.RUSAGE_CHILDREN)
packed = subprocess.run(["/usr/bin/gzip", "-1", "-n", "-c"], input=sample, stdout=subprocess.PIPE,
                        check=True, env={"PATH": "/usr/bin:/bin", "LC_ALL": "C"}).stdout
done = resource.getrusage(resource.RUSAGE_CHILDREN)
print(json.dumps({"SampleBytes": len(sample), "CompressedBytes": len(packed),
                  "CpuSeconds": done.ru_utime + done.ru_stime - used.ru_utime - used.ru_stime,
                  "LoadPerCpu": os.getloadavg()[0] / (os.cpu_count() or 1)}))
