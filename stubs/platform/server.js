// Stands in for the platform server that the EquipmentHub connects to: a socket.io 4 server
// (EIO 4, polling and websocket) plus the HTTP endpoints that the hub posts and puts to.
//
//   node server.js [port] [uploadDir]     (or env PLATFORM_PORT, PLATFORM_UPLOADS; defaults 3000, ./uploads)
//
// Listens on 127.0.0.1 only. stdout carries one JSON line per thing received:
//   {"event": name, "data": [args...]}             an event that a hub sent
//   {"http": "POST /fault-capture", ...}           an HTTP request (see the handlers below)
// stdin takes one JSON line per command, emitted to every connected hub:
//   {"event": "alive", "data": {"socket": "ui-1"}}  data is the first argument (the object the
//                                                   handlers read); an array is spread as the arguments.
// HTTP (point the hub's settings/commands at these):
//   POST /fault-capture     fault-capture upload: prints authorization and the JSON body
//   POST /presign           {bucket, key} or {s3Bucket, s3Key}: answers {url} of a PUT /upload/... here
//   PUT  /upload/<bucket>/<key>   keeps the body as <uploadDir>/<bucket>/<key>, prints its size
//   POST /start-processing  prints authorization and the JSON body
// Status messages go to stderr.
const http = require('http');
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { Server } = require('socket.io');

const port = Number(process.argv[2] || process.env.PLATFORM_PORT || 3000);
const uploadDir = path.resolve(process.argv[3] || process.env.PLATFORM_UPLOADS || 'uploads');

const out = (obj) => process.stdout.write(JSON.stringify(obj) + '\n');
const parse = (text) => { try { return JSON.parse(text); } catch (e) { return text; } };

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks)));
    req.on('error', reject);
  });
}

function reply(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(obj));
}

async function handleHttp(req, res) {
  const url = new URL(req.url, 'http://' + req.headers.host);
  const line = { http: req.method + ' ' + url.pathname, authorization: req.headers.authorization };
  const body = await readBody(req);
  if (req.method === 'POST' && (url.pathname === '/fault-capture' || url.pathname === '/start-processing')) {
    out({ ...line, body: parse(body.toString('utf8')) });
    return reply(res, 200, { received: body.length });
  }
  if (req.method === 'POST' && url.pathname === '/presign') {
    const b = parse(body.toString('utf8'));
    const bucket = b.bucket || b.s3Bucket;
    const key = b.key || b.s3Key;
    if (!bucket || !key) {
      out({ ...line, body: b, error: 'bucket and key needed' });
      return reply(res, 400, { error: 'bucket and key needed' });
    }
    const target = [bucket, ...key.split('/')].map(encodeURIComponent).join('/');
    const signed = 'http://' + req.headers.host + '/upload/' + target;
    out({ ...line, body: b, url: signed });
    return reply(res, 200, { url: signed });
  }
  if (req.method === 'PUT' && url.pathname.startsWith('/upload/')) {
    const rel = decodeURIComponent(url.pathname.slice('/upload/'.length));
    const file = path.join(uploadDir, path.normalize('/' + rel));
    fs.mkdirSync(path.dirname(file), { recursive: true });
    fs.writeFileSync(file, body);
    out({ ...line, file, size: body.length });
    return reply(res, 200, { size: body.length });
  }
  out({ ...line, error: 'no such endpoint' });
  reply(res, 404, { error: 'no such endpoint' });
}

const server = http.createServer((req, res) => {
  handleHttp(req, res).catch((e) => reply(res, 500, { error: String(e) }));
});
const io = new Server(server, { transports: ['polling', 'websocket'] });

io.on('connection', (socket) => {
  console.error('hub connected: ' + socket.id + ' (' + socket.conn.transport.name + ')');
  socket.conn.on('upgrade', (t) => console.error('hub ' + socket.id + ' upgraded to ' + t.name));
  socket.onAny((event, ...args) => {
    out({ event, data: args });
    // The hub introduces itself with hi(uid) and reads "result" from the first object of the answer.
    if (event === 'hi') socket.emit('hi', { result: 'hub ' + args[0] + ' registered as ' + socket.id });
  });
  socket.on('disconnect', (reason) => console.error('hub disconnected: ' + socket.id + ' (' + reason + ')'));
});

readline.createInterface({ input: process.stdin }).on('line', (text) => {
  if (!text.trim()) return;
  const cmd = parse(text);
  if (!cmd || typeof cmd.event !== 'string') return console.error('ignored (needs {"event", "data"}): ' + text);
  const args = Array.isArray(cmd.data) ? cmd.data : cmd.data === undefined ? [] : [cmd.data];
  io.emit(cmd.event, ...args);
  console.error('emitted ' + cmd.event + ' to ' + io.of('/').sockets.size + ' hub(s)');
});

server.listen(port, '127.0.0.1', () => console.error('platform stand-in listening on 127.0.0.1:' + port));
