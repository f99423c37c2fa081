// One tab's terminal. The host (TerminalView) owns the session: this page shows its output and
// posts back what the user does, as JSON messages over WebView2's channel.
const host = window.chrome.webview;
const send = message => host.postMessage(message);
const term = new Terminal();
const fit = new FitAddon.FitAddon();
term.loadAddon(fit);
term.open(document.getElementById('terminal'));

// Handed on by the host as they are; the page has no use for them yet.
let flags = { shellIntegration: false, commandBlocks: false };

term.onData(data => send({ type: 'input', data }));
term.onResize(({ cols, rows }) => send({ type: 'resize', cols, rows }));
new ResizeObserver(() => fit.fit()).observe(document.getElementById('terminal'));

term.attachCustomKeyEventHandler(e => {
  if (e.type !== 'keydown') return true;
  const step = e.ctrlKey && !e.shiftKey && { '=': 'in', '+': 'in', '-': 'out', '0': 'reset' }[e.key];
  if (step) { send({ type: 'zoom', step }); return false; }
  if (e.key === 'F1') { send({ type: 'help' }); return false; }
  if (e.ctrlKey && e.shiftKey && e.code === 'Slash') { send({ type: 'shortcuts' }); return false; }
  if (e.ctrlKey && e.shiftKey && e.code === 'KeyC') { navigator.clipboard.writeText(term.getSelection()); return false; }
  // Leave the paste keys to the browser, whose paste event xterm (or the image handler) takes.
  if (e.ctrlKey && e.code === 'KeyV') return false;
  return true;
});

document.addEventListener('wheel', e => {
  if (!e.ctrlKey) return;
  e.preventDefault();
  send({ type: 'zoom', step: e.deltaY < 0 ? 'in' : 'out' });
}, { passive: false, capture: true });

// A pasted image goes to the host, which saves it and types the file's path.
document.addEventListener('paste', e => {
  const image = [...e.clipboardData.items].find(i => i.type === 'image/png');
  if (!image) return;
  e.preventDefault();
  e.stopImmediatePropagation();
  const reader = new FileReader();
  reader.onload = () => send({ type: 'paste-image', data: reader.result.split(',')[1] });
  reader.readAsDataURL(image.getAsFile());
}, true);

// The background leans toward the accent by the tint percentage.
function tinted(background, accent, percent) {
  const mix = i => Math.round(parseInt(background.substr(i, 2), 16) * (1 - percent / 100)
    + parseInt(accent.substr(i, 2), 16) * percent / 100).toString(16).padStart(2, '0');
  return '#' + mix(1) + mix(3) + mix(5);
}

host.addEventListener('message', ({ data: message }) => {
  if (message.type === 'output') {
    term.write(message.data);
  } else if (message.type === 'options') {
    const { background, foreground, accent, selection } = message.theme;
    term.options.theme = {
      background: tinted(background, accent, message.tint), foreground, cursor: accent,
      cursorAccent: background, selectionBackground: selection,
    };
    document.body.style.background = term.options.theme.background;
    term.options.cursorStyle = message.cursorStyle;
    term.options.cursorBlink = message.cursorBlink;
    term.options.screenReaderMode = message.screenReaderMode;
    term.options.fontSize = message.fontSize;
    flags = { shellIntegration: message.shellIntegration, commandBlocks: message.commandBlocks };
    fit.fit();
  }
});

fit.fit();
send({ type: 'ready', cols: term.cols, rows: term.rows });
term.focus();
