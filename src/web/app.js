// TalneTix web client: login, screen, files, system, clipboard and chat over the host's HTTP and
// WebSocket API. Messages the client sends on /ws (JSON text frames):
//   {"t":"ping","ts":N}                                  answered by {"t":"pong","ts":N}
//   {"t":"stream","monitor":i,"fps":n,"scale":p,"quality":q}
//   {"t":"ack","seq":n,"rtt":ms}                          after each 0x01 video frame
//   {"t":"mouse","a":"move|down|up|wheel","x":0..1,"y":0..1,"b":"left|right|middle","d":delta}
//   {"t":"key","vk":N,"down":bool}                       Windows virtual-key code
//   {"t":"audio","on":bool}   {"t":"volume","v":0..100}
// Received: hello {monitors, chat}, pong, chat {id, sender, text, time}; binary 0x01 (JPEG at 14)
// and 0x02 (PCM 16-bit LE, 48 kHz, stereo). HTTP routes: /api/auth/login, /api/public-info,
// /api/files/quick|list?path=|upload?dir=&name=|download?path=|action, /api/system/stats,
// /api/system/processes?filter=&windowsOnly=, /api/system/kill {pid}, /api/clipboard, /api/chat.
// Server JSON keys are read with a lower-case first letter (Name and name both become name).
'use strict';
const $ = id => document.getElementById(id);
const q = encodeURIComponent;
let ticket = null, ws = null, pingTimer = 0, rtt = 0, frameUrl = null, actx = null, atime = 0, cur = '', parent = '';
let pair = new URLSearchParams(location.search).get('pair');

function camel(k, v) {
  if (v && typeof v == 'object' && !Array.isArray(v))
    for (const n of Object.keys(v)) {
      const l = n[0].toLowerCase() + n.slice(1);
      if (l != n) { v[l] = v[n]; delete v[n]; }
    }
  return v;
}

function el(tag, text, click) {
  const e = document.createElement(tag);
  if (text != null) e.textContent = text;
  if (click) e.onclick = click;
  return e;
}

const show = (id, text) => { $(id).textContent = text || ''; };
const fail = e => e.status == 401 ? logout('Sessão expirada.') : show('msg', e.message);
const items = j => Object.values(j).find(Array.isArray) || [];

// One JSON call; a Blob body is sent raw (upload). Throws the server's error message.
async function api(path, body) {
  const o = { method: body === undefined ? 'GET' : 'POST', headers: { 'X-Session-Ticket': ticket || '' } };
  if (body instanceof Blob) o.body = body;
  else if (body !== undefined) { o.body = JSON.stringify(body); o.headers['Content-Type'] = 'application/json'; }
  const r = await fetch(path, o);
  let j = {};
  try { j = JSON.parse(await r.text(), camel); } catch (e) { }
  if (!r.ok || j.ok === false) {
    const e = new Error(j.error || 'Erro ' + r.status);
    e.status = r.status;
    throw e;
  }
  return j;
}

// ---- Login ----
async function login(cred) {
  show('err');
  localStorage.devName = cred.deviceName = $('devName').value.trim() || 'Navegador';
  cred.remember = $('remember').checked;
  try {
    const j = await api('/api/auth/login', cred);
    if (j.deviceToken) localStorage.token = j.deviceToken;
    ticket = j.ticket;
    if (pair) { pair = null; history.replaceState(null, '', '/'); }
    start();
  } catch (e) {
    if (cred.deviceToken && e.status == 401) { delete localStorage.token; $('tokenBtn').hidden = true; }
    show('err', e.message);
  }
}

function start() {
  $('login').hidden = true;
  $('app').hidden = false;
  show('msg');
  ws = new WebSocket((location.protocol == 'https:' ? 'wss://' : 'ws://') + location.host + '/ws?ticket=' + q(ticket));
  ws.binaryType = 'arraybuffer';
  ws.onmessage = e => typeof e.data == 'string' ? onText(JSON.parse(e.data, camel)) : onBinary(e.data);
  ws.onclose = () => logout('Conexão encerrada.');
  const ping = () => send({ t: 'ping', ts: Date.now() });
  ws.onopen = ping;
  pingTimer = setInterval(ping, 2000);
}

function logout(text) {
  if (ws) { ws.onclose = null; ws.close(); ws = null; }
  clearInterval(pingTimer);
  ticket = null;
  $('audio').checked = false;
  $('app').hidden = true;
  $('login').hidden = false;
  $('pinRow').hidden = false;
  $('loginBtn').textContent = 'Entrar';
  $('tokenBtn').hidden = !localStorage.token;
  show('err', text);
}

$('loginForm').onsubmit = e => { e.preventDefault(); login(pair ? { pairCode: pair } : { pin: $('pin').value }); };
$('tokenBtn').onclick = () => login({ deviceToken: localStorage.token });
$('logout').onclick = () => logout();

// ---- Screen ----
const send = m => ws && ws.readyState == 1 && ws.send(JSON.stringify(m));
const stream = () => send({ t: 'stream', monitor: +$('monitor').value || 0, fps: 30, scale: 75, quality: 70 });

function onText(m) {
  if (m.t == 'hello') {
    $('monitor').replaceChildren(...(m.monitors || []).map(x => new Option(x.name || 'Monitor ' + (x.index + 1), x.index, false, x.isPrimary)));
    $('volume').value = m.volume;
    $('msgs').replaceChildren();
    (m.chat || []).forEach(addMsg);
    stream();
  } else if (m.t == 'pong') {
    rtt = Date.now() - m.ts;
    show('lat', 'Latência: ' + rtt + ' ms');
  } else if (m.t == 'chat') addMsg(m);
}

function onBinary(b) {
  const d = new DataView(b);
  if (d.getUint8(0) == 1 && b.byteLength > 14) {
    send({ t: 'ack', seq: d.getUint32(10, true), rtt: rtt });
    const u = URL.createObjectURL(new Blob([new Uint8Array(b, 14)], { type: 'image/jpeg' }));
    $('view').src = u;
    if (frameUrl) URL.revokeObjectURL(frameUrl);
    frameUrl = u;
  } else if (d.getUint8(0) == 2 && actx && $('audio').checked) play(new Int16Array(b.slice(1, 1 + ((b.byteLength - 1) & ~3))));
}

// Interleaved stereo PCM queued back to back; packets arriving over half a second late are dropped.
function play(s) {
  const n = s.length / 2;
  if (!n || atime - actx.currentTime > 0.5) return;
  const buf = actx.createBuffer(2, n, 48000);
  for (let c = 0; c < 2; c++) {
    const ch = buf.getChannelData(c);
    for (let i = 0; i < n; i++) ch[i] = s[i * 2 + c] / 32768;
  }
  const src = actx.createBufferSource();
  src.buffer = buf;
  src.connect(actx.destination);
  atime = Math.max(atime, actx.currentTime + 0.05);
  src.start(atime);
  atime += buf.duration;
}

$('monitor').onchange = stream;
$('audio').onchange = e => {
  if (!actx) actx = new AudioContext();
  send({ t: 'audio', on: e.target.checked });
};
$('volume').onchange = e => send({ t: 'volume', v: +e.target.value });

const view = $('view'), buttons = ['left', 'middle', 'right'];
function mouse(a, e, extra) {
  const r = view.getBoundingClientRect();
  send(Object.assign({
    t: 'mouse', a: a,
    x: Math.min(1, Math.max(0, (e.clientX - r.left) / r.width)),
    y: Math.min(1, Math.max(0, (e.clientY - r.top) / r.height))
  }, extra));
}
view.onpointermove = e => { if (ws && ws.bufferedAmount < 4096) mouse('move', e); };
view.onpointerdown = e => { e.preventDefault(); view.setPointerCapture(e.pointerId); mouse('down', e, { b: buttons[e.button] || 'left' }); };
view.onpointerup = e => mouse('up', e, { b: buttons[e.button] || 'left' });
view.onwheel = e => { e.preventDefault(); mouse('wheel', e, { d: e.deltaY < 0 ? 120 : -120 }); };
view.oncontextmenu = e => e.preventDefault();

// Desktop keys go by keyCode (the Windows virtual-key code for most keys); phone keyboards
// (keyCode 229) are read from the typed text: letters, digits and space.
const keys = $('keys');
const key = (vk, down) => send({ t: 'key', vk: vk, down: down });
keys.onkeydown = e => { if (e.keyCode != 229) { e.preventDefault(); key(e.keyCode, true); } };
keys.onkeyup = e => { if (e.keyCode != 229) key(e.keyCode, false); };
keys.oninput = () => {
  for (const c of keys.value.toUpperCase())
    if (/[A-Z0-9 ]/.test(c)) { key(c.charCodeAt(0), true); key(c.charCodeAt(0), false); }
  keys.value = '';
};

// ---- Tabs ----
document.querySelectorAll('nav [data-tab]').forEach(b => b.onclick = () => {
  document.querySelectorAll('.tab').forEach(s => { s.hidden = s.id != b.dataset.tab; });
  document.querySelectorAll('nav button').forEach(x => x.classList.toggle('on', x == b));
  show('msg');
  if (b.dataset.tab == 'files' && !$('quick').children.length) quick();
  if (b.dataset.tab == 'sys') stats();
});

// ---- Files ----
const size = n => n < 1024 ? n + ' B' : n < 1048576 ? (n / 1024).toFixed(1) + ' KB' : (n / 1048576).toFixed(1) + ' MB';

async function quick() {
  try {
    $('quick').replaceChildren(...items(await api('/api/files/quick')).map(p => el('button', p.label || p.path, () => openDir(p.path))));
  } catch (e) { fail(e); }
}

async function openDir(path) {
  try {
    const j = await api('/api/files/list?path=' + q(path));
    cur = j.path; parent = j.parent;
    $('path').value = cur;
    $('list').replaceChildren(...items(j).map(f => {
      const li = el('li'), dl = el('a', 'Baixar');
      dl.href = '/api/files/download?path=' + q(f.fullPath) + '&ticket=' + q(ticket);
      dl.download = f.isDir ? f.name + '.zip' : f.name;
      li.append(f.isDir ? el('a', f.name + '/', () => openDir(f.fullPath)) : el('span', f.name),
        el('small', f.isDir ? '' : size(f.size)), dl,
        el('button', 'Abrir no PC', () => act({ action: 'open', path: f.fullPath })),
        el('button', 'Excluir', () => confirm('Excluir ' + f.name + '?') && act({ action: 'delete', path: f.fullPath })));
      return li;
    }));
  } catch (e) { fail(e); }
}

async function act(body) {
  try {
    await api('/api/files/action', body);
    if (body.action != 'open') openDir(cur);
  } catch (e) { fail(e); }
}

$('pathForm').onsubmit = e => { e.preventDefault(); openDir($('path').value); };
$('up').onclick = () => parent && openDir(parent);
$('mkdir').onclick = () => { const n = prompt('Nome da nova pasta'); if (n) act({ action: 'mkdir', path: cur, name: n }); };
$('upfile').onchange = async e => {
  for (const f of e.target.files)
    try { await api('/api/files/upload?dir=' + q(cur) + '&name=' + q(f.name), f); } catch (x) { fail(x); }
  e.target.value = '';
  openDir(cur);
};

// ---- System ----
async function stats() {
  try {
    const s = (await api('/api/system/stats')).stats;
    $('stats').replaceChildren(...[
      ['Computador', s.hostName], ['Sistema', s.osVersion], ['CPU', s.cpuPercent + '%'],
      ['RAM', s.ramUsedGb + ' / ' + s.ramTotalGb + ' GB (' + s.ramPercent + '%)'], ['Ligado há', s.uptime],
      ['Bateria', s.batteryPercent + '%' + (s.isCharging ? ' (carregando)' : '')],
      ['Volume', s.volumePercent + '%' + (s.isMuted ? ' (mudo)' : '')], ['GPU', s.gpuName || '—']
    ].map(([k, v]) => el('div', k + ': ' + v)));
  } catch (e) { return fail(e); }
  procs();
}

async function procs() {
  try {
    const j = await api('/api/system/processes?filter=' + q($('filter').value) + '&windowsOnly=' + ($('winOnly').checked ? 1 : 0));
    $('procs').replaceChildren(...items(j).map(p => {
      const li = el('li');
      li.append(el('span', p.name + ' (' + p.pid + ')' + (p.title ? ' — ' + p.title : '')), el('small', p.memoryMb + ' MB'),
        el('button', 'Encerrar', () => confirm('Encerrar ' + p.name + '?') && api('/api/system/kill', { pid: p.pid }).then(procs, fail)));
      return li;
    }));
  } catch (e) { fail(e); }
}
$('procForm').onsubmit = e => { e.preventDefault(); procs(); };

// ---- Clipboard ----
$('clipGet').onclick = () => api('/api/clipboard').then(j => { $('clipText').value = j.text || ''; }, fail);
$('clipSet').onclick = () => api('/api/clipboard', { text: $('clipText').value }).then(() => show('msg', 'Texto enviado ao PC.'), fail);

// ---- Chat ----
function addMsg(m) {
  const li = el('li', (m.time ? '[' + m.time + '] ' : '') + m.sender + ': ' + m.text);
  $('msgs').append(li);
  li.scrollIntoView({ block: 'nearest' });
}
$('chatForm').onsubmit = e => {
  e.preventDefault();
  const t = $('chatText').value.trim();
  if (t) api('/api/chat', { text: t }).then(() => { $('chatText').value = ''; }, fail);
};

// ---- Start ----
$('devName').value = localStorage.devName || 'Navegador';
if (pair) { $('pinRow').hidden = true; $('loginBtn').textContent = 'Entrar com o código de pareamento'; }
$('tokenBtn').hidden = !localStorage.token || !!pair;
api('/api/public-info').then(i => { show('host', i.hostName); $('apk').hidden = !i.hasApk; }, () => { });
if (navigator.serviceWorker) navigator.serviceWorker.register('sw.js').catch(() => { });
