/*
 * The terminal page: an xterm.js screen that talks to TerminalPane through chrome.webview messages.
 * To the host: ready, ack {id} once an output chunk is drawn, input and binary {data} (keystrokes,
 * in pieces the host accepts), resize {columns, rows}, copy {data} (the selection) and paste (a
 * request: the host reads its own clipboard and confirms multi-line text). From the host: output
 * {data, id}, focus, copy (send the selection), paste {data} and appearance {fontSize, fontFamily,
 * theme}. window.riftSnapshot() returns the screen text, the column count and the background.
 */
(() => {
  'use strict';
  const host = window.chrome.webview;
  const post = message => host.postMessage(message);
  const term = new Terminal({ cursorBlink: true, scrollback: 5000, fontSize: 14, fontFamily: 'Cascadia Mono, monospace' });
  const fit = new FitAddon.FitAddon();
  term.loadAddon(fit);
  term.open(document.getElementById('terminal'));
  const size = () => post({ type: 'resize', columns: term.cols, rows: term.rows });
  // The host takes at most 65536 characters a message; a piece never ends inside a surrogate pair.
  const send = (type, data) => {
    for (let start = 0; start < data.length;) {
      let end = Math.min(start + 32768, data.length);
      if (end < data.length && /[\uD800-\uDBFF]/.test(data[end - 1])) end--;
      post({ type, data: data.slice(start, end) });
      start = end;
    }
  };
  const copy = () => post({ type: 'copy', data: term.getSelection() });
  term.onData(data => send('input', data));
  term.onBinary(data => send('binary', data));
  term.onResize(size);
  // Ctrl+Shift+C, or Ctrl+C over a selection, copies; Ctrl+V asks the host to paste. Any other
  // paste is turned into the same request, so pasted text always passes the host's checks.
  term.attachCustomKeyEventHandler(e => {
    const key = e.key.toLowerCase();
    if (!e.ctrlKey || e.altKey || (key !== 'c' && key !== 'v') || (key === 'c' && !e.shiftKey && !term.hasSelection())) return true;
    e.preventDefault();
    if (e.type === 'keydown') key === 'c' ? copy() : post({ type: 'paste' });
    return false;
  });
  document.addEventListener('paste', e => { e.preventDefault(); e.stopImmediatePropagation(); post({ type: 'paste' }); }, true);
  window.addEventListener('resize', () => fit.fit());
  // The shell starts at the host's size; the first output shows that a session is attached, so
  // the page's own size is sent then.
  let attached = false;
  host.addEventListener('message', event => {
    const message = event.data;
    switch (message.type) {
      case 'output':
        if (!attached) { attached = true; size(); }
        term.write(message.data, () => post({ type: 'ack', id: message.id }));
        break;
      case 'focus': term.focus(); break;
      case 'copy': copy(); break;
      case 'paste': term.paste(message.data); break;
      case 'appearance':
        term.options.fontSize = message.fontSize;
        term.options.fontFamily = message.fontFamily;
        term.options.theme = message.theme;
        document.body.style.background = message.theme.background;
        fit.fit();
        break;
    }
  });
  window.riftSnapshot = () => {
    const buffer = term.buffer.active, lines = [];
    for (let i = 0; i < buffer.length; i++) {
      // A wrapped row continues the row above it, so that row keeps its trailing spaces.
      const line = buffer.getLine(i), next = buffer.getLine(i + 1);
      const text = line.translateToString(!(next && next.isWrapped));
      if (line.isWrapped && lines.length) lines[lines.length - 1] += text; else lines.push(text);
    }
    return { text: lines.join('\n'), columns: term.cols, background: term.options.theme.background || '' };
  };
  fit.fit();
  post({ type: 'ready' });
})();
