# Server side of SshProcessSession: started as `/usr/bin/python3 -I -c <this script>` over one SSH
# command. stdin carries JSON lines: first the start message {kind, cwd, executable, width, height,
# prepareIsolatedBrowserAccount}, then {"input": base64} for the application and {"ack": seq} for
# frames read. stdout carries frames: a 9-byte header (channel, big-endian sequence from 1,
# big-endian length) and at most 256 KiB of payload; channel 1 application data, 2 diagnostics,
# 3 process-info JSON, 4 exit code, 5 error. Unacknowledged frames stay under WINDOW bytes, so the
# reader's unread output never nears its 2 MiB limit; nothing is written to stderr.
# codex/claude run the agent CLI in its JSON-lines mode on stdin/stdout; chrome runs the browser
# headless with the DevTools protocol on fds 3/4 (NUL-delimited JSON); probe only reports which
# applications the server has, then exits 0.
import base64, fcntl, json, os, platform, pwd, queue, shutil, signal, struct, subprocess, sys, threading, time

WINDOW, CHUNK = 1 << 20, 256 * 1024
NAMES = {'codex': ['codex'], 'claude': ['claude'], 'chrome': ['google-chrome', 'google-chrome-stable', 'chromium', 'chromium-browser']}
ARGS = {'codex': ['app-server'], 'claude': ['-p', '--input-format', 'stream-json', '--output-format', 'stream-json', '--verbose', '--include-partial-messages', '--permission-prompt-tool', 'stdio']}
ACCOUNT, ACCOUNT_HOME = 'rift-browser', '/var/lib/rift-browser'
gate = threading.Condition()
sent, pending, inflight = 0, {}, 0
child = None


def frame(channel, data, windowed=True):
    """Writes one frame; windowed frames wait for acknowledgements and count until acknowledged."""
    global sent, inflight
    with gate:
        while windowed and inflight and inflight + len(data) + 9 > WINDOW:
            gate.wait()
        sent += 1
        if windowed:
            pending[sent] = len(data) + 9
            inflight += len(data) + 9
        view = memoryview(struct.pack('>BII', channel, sent, len(data)) + data)
        while view:
            view = view[os.write(1, view):]


def acknowledge(seq):
    global inflight
    with gate:
        for done in [s for s in pending if s <= seq]:
            inflight -= pending.pop(done)
        gate.notify_all()


def stop(code=0):
    """Ends the application's whole process group, then the bridge."""
    if child is not None and child.poll() is None:
        for sig in (signal.SIGTERM, signal.SIGKILL):
            try:
                os.killpg(child.pid, sig)
                child.wait(3)
                break
            except subprocess.TimeoutExpired:
                pass
            except OSError:
                break
    os._exit(code)


def fail(message):
    try:
        frame(5, message.encode('utf-8', 'replace')[:CHUNK], False)
    finally:
        stop(1)


def thread(work, *args):
    def run():
        try:
            work(*args)
        except Exception as error:
            fail('Remote application bridge: %s: %s' % (type(error).__name__, error))
    started = threading.Thread(target=run, daemon=True)
    started.start()
    return started


def username(uid):
    try:
        return pwd.getpwuid(uid).pw_name
    except KeyError:
        return str(uid)


def find(kind, executable=None):
    if executable:
        return executable if os.path.isfile(executable) and os.access(executable, os.X_OK) else None
    return next((found for found in map(shutil.which, NAMES[kind]) if found), None)


def tree(root):
    """The process and all its descendants, from the parent links in /proc."""
    children = {}
    for entry in os.listdir('/proc'):
        try:
            with open('/proc/%s/stat' % entry) as stat:
                children.setdefault(int(stat.read().rsplit(')', 1)[1].split()[1]), []).append(int(entry))
        except (OSError, ValueError, IndexError):
            pass
    found, walk = [], [root]
    while walk:
        found.append(walk.pop())
        walk.extend(children.get(found[-1], []))
    return found


def report():
    """Memory of the application's process tree: PSS when every process can be read, else RSS."""
    pids, rss, pss, page = tree(child.pid), 0, 0, os.sysconf('SC_PAGE_SIZE')
    for pid in pids:
        try:
            with open('/proc/%d/statm' % pid) as statm:
                rss += int(statm.read().split()[1]) * page
            if pss is not None:
                with open('/proc/%d/smaps_rollup' % pid) as rollup:
                    pss += next(int(line.split()[1]) for line in rollup if line.startswith('Pss:')) * 1024
        except (OSError, StopIteration, ValueError):
            pss = None
    try:
        uid = os.stat('/proc/%d' % child.pid).st_uid
    except OSError:
        return
    frame(3, json.dumps({'pid': child.pid, 'uid': uid, 'username': username(uid), 'processes': len(pids), 'rssBytes': rss,
                         'memoryBytes': rss if pss is None else pss, 'memoryMetric': 'rss' if pss is None else 'pss'}).encode())


def isolated_account():
    """The rift-browser system account: no password, no login shell, no extra groups, own home."""
    try:
        account = pwd.getpwnam(ACCOUNT)
    except KeyError:
        subprocess.run(['useradd', '--system', '--user-group', '--home-dir', ACCOUNT_HOME, '--no-create-home', '--shell', '/usr/sbin/nologin', ACCOUNT],
                       stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, check=True)
        account = pwd.getpwnam(ACCOUNT)
    if account.pw_uid == 0 or account.pw_gid == 0:
        fail('The rift-browser account must not be privileged')
    os.makedirs(ACCOUNT_HOME, 0o700, exist_ok=True)
    os.chown(ACCOUNT_HOME, account.pw_uid, account.pw_gid)
    os.chmod(ACCOUNT_HOME, 0o700)
    return account


def start_chrome(executable, start, cwd):
    """Chrome reads DevTools commands from fd 3 and writes replies to fd 4; returns (data fd, input fd, diagnostics fd)."""
    global child
    options = {}
    if os.geteuid() == 0:
        if not start.get('prepareIsolatedBrowserAccount'):
            fail('Chrome does not run as root; approve the separate rift-browser account first')
        account = isolated_account()
        home = cwd = ACCOUNT_HOME
        options = dict(user=account.pw_uid, group=account.pw_gid, extra_groups=[],
                       env={'HOME': home, 'USER': ACCOUNT, 'LOGNAME': ACCOUNT, 'PATH': '/usr/local/bin:/usr/bin:/bin', 'LANG': os.environ.get('LANG', 'C.UTF-8')})
        profile = ACCOUNT_HOME + '/profile'
    else:
        profile = os.path.expanduser('~/.rift-browser')
    commands, replies = os.pipe(), os.pipe()
    # Both child ends move above fd 10 so the dup2 onto 3 and 4 cannot overwrite one another.
    read_end, write_end = (fcntl.fcntl(fd, fcntl.F_DUPFD_CLOEXEC, 10) for fd in (commands[0], replies[1]))
    os.close(commands[0]), os.close(replies[1])

    def pipes():
        os.dup2(read_end, 3)
        os.dup2(write_end, 4)
    child = subprocess.Popen([executable, '--headless', '--disable-gpu', '--no-first-run', '--no-default-browser-check', '--disable-background-networking',
                              '--disable-component-update', '--disable-sync', '--remote-debugging-pipe', '--user-data-dir=' + profile,
                              '--window-size=%d,%d' % (int(start.get('width') or 1280), int(start.get('height') or 720)), 'about:blank'],
                             stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, cwd=cwd, start_new_session=True,
                             close_fds=False, preexec_fn=pipes, **options)
    os.close(read_end), os.close(write_end)
    return replies[0], commands[1], child.stdout.fileno()


def pump(fd, channel):
    while True:
        data = os.read(fd, CHUNK)
        if not data:
            return
        frame(channel, data)


def feed(fd, inputs):
    while True:
        view = memoryview(inputs.get())
        try:
            while view:
                view = view[os.write(fd, view):]
        except OSError:
            return


def watch(pumps):
    code = child.wait()
    for started in pumps:
        started.join(5)
    frame(4, str(code if code >= 0 else 128 - code).encode(), False)
    stop()


def monitor():
    while child.poll() is None:
        report()
        time.sleep(2)


def main():
    global child
    line = sys.stdin.buffer.readline()
    if not line:
        return
    start = json.loads(line)
    kind, cwd, executable = start.get('kind'), start.get('cwd') or '', start.get('executable')
    if kind not in NAMES and kind != 'probe':
        fail('Unsupported remote application: %s' % kind)
    if not os.path.isdir(cwd):
        fail('Working folder not found: %s' % cwd)
    if kind == 'probe':
        info = {'uid': os.getuid(), 'username': username(os.getuid()), 'python': platform.python_version(), 'apps': {name: find(name) for name in NAMES}}
        if executable:
            info['executable'] = find(None, executable)
        frame(3, json.dumps(info).encode())
        frame(4, b'0', False)
        stop()
    program = find(kind, executable)
    if program is None:
        fail('Executable not found on the server: %s' % (executable or ' / '.join(NAMES[kind])))
    if kind == 'chrome':
        data, sink, diagnostics = start_chrome(program, start, cwd)
    else:
        child = subprocess.Popen([program] + ARGS[kind], stdin=subprocess.PIPE, stdout=subprocess.PIPE, stderr=subprocess.PIPE, cwd=cwd, start_new_session=True)
        data, sink, diagnostics = child.stdout.fileno(), child.stdin.fileno(), child.stderr.fileno()
    inputs = queue.Queue()
    thread(feed, sink, inputs)
    thread(watch, [thread(pump, data, 1), thread(pump, diagnostics, 2)])
    thread(monitor)
    for line in sys.stdin.buffer:
        message = json.loads(line)
        if 'ack' in message:
            acknowledge(int(message['ack']))
        elif 'input' in message:
            inputs.put(base64.b64decode(message['input']))
    stop()


try:
    main()
    stop()
except SystemExit:
    raise
except BaseException as error:
    fail('Remote application bridge: %s: %s' % (type(error).__name__, error))
