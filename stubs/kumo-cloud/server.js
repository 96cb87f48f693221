// A small working stand-in for the vendor's cloud (HTTP JSON API and Socket.IO push),
// for the driver's tests and the example. Listens on 127.0.0.1 only.
// Start: node server.js PORT DATAFILE   (PORT 0 picks a free port; state stays in memory)
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const { Server } = require('socket.io');

// Every hidden string of the driver reads as its numeric id's decimal text.
const N = {
  login: '956647095', account: '956647142', password: '956647127', appVersion: '956647108',
  tokens: '956647099', access: '956647367', refresh: '956647377',
  exp: '956647178', id: '956647420', profile: '956647839', prefs: '956647817', celsius: '956647547',
  sites: '956647494', zonesPre: '956647486', zonesSuf: '956647469', unitName: '956647581',
  adapter: '956647437', serial: '956647667', devicePre: '956647625', capsSuf: '956647596',
  command: '956648432', commands: '956648195', results: '956648422', ok: '956646065',
  subscribe: '956648170', statusReq: '956648112', status: '956648774', connection: '956648745',
  profileReq: '956648105', firmwareKind: '956648077', firmwareRep: '956648754', firmware: '956648732',
};
const SETTABLE = ['power', 'operationMode', 'spHeat', 'spCool', 'fanSpeed', 'airDirection'];

const data = JSON.parse(fs.readFileSync(process.argv[3], 'utf8'));
const lifetime = data.tokenSeconds || 1200;
const secret = crypto.randomBytes(32);
const accessTokens = new Set();
const refreshTokens = new Map(); // refresh token -> account

const b64 = (x) => Buffer.from(x).toString('base64url');
const sign = (s) => crypto.createHmac('sha256', secret).update(s).digest('base64url');
const unitsOf = (acc) => acc.sites.flatMap((s) => s.zones);
const findUnit = (acc, serial) => unitsOf(acc).find((u) => u.serial === serial);
const statusOf = (u) => ({ [N.serial]: u.serial, ...u.status });

function issue(acc) {
  const head = b64(JSON.stringify({ alg: 'HS256', typ: 'JWT' }));
  const body = b64(JSON.stringify({
    [N.exp]: Math.floor(Date.now() / 1000) + lifetime, [N.id]: acc.session, sub: acc.account,
  }));
  const access = `${head}.${body}.${sign(`${head}.${body}`)}`;
  const refresh = crypto.randomBytes(24).toString('hex');
  accessTokens.add(access);
  refreshTokens.set(refresh, acc);
  return { [N.access]: access, [N.refresh]: refresh };
}

// Returns the token's account, or null for a missing, bad, unknown or expired token.
function authorize(header) {
  const m = /^Bearer (\S+)$/.exec(header || '');
  if (!m || !accessTokens.has(m[1])) return null;
  const [head, body, sig] = m[1].split('.');
  if (sig !== sign(`${head}.${body}`)) return null;
  let claims;
  try { claims = JSON.parse(Buffer.from(body, 'base64url').toString()); } catch { return null; }
  if (!(claims[N.exp] > Date.now() / 1000)) return null;
  return data.accounts.find((a) => a.account === claims.sub) || null;
}

function route(method, path, body, headers) {
  if (method === 'POST' && path === '/' + N.login) {
    const acc = data.accounts.find((a) => a.account === body[N.account] && a.password === body[N.password]);
    return acc ? [200, { [N.tokens]: issue(acc) }] : [401, { error: 'bad credentials' }];
  }
  if (method === 'POST' && path === '/' + N.refresh) {
    const acc = refreshTokens.get(body[N.refresh]);
    if (!acc) return [401, { error: 'bad refresh token' }];
    refreshTokens.delete(body[N.refresh]);
    return [200, issue(acc)];
  }
  const acc = authorize(headers.authorization);
  if (!acc) return [401, { error: 'unauthorized' }];
  const seg = path.slice(1);
  if (method === 'GET' && seg === N.profile) {
    return [200, { [N.prefs]: { [N.celsius]: !!acc.celsius }, [N.id]: acc.session }];
  }
  if (method === 'GET' && seg === N.sites) return [200, acc.sites.map((s) => ({ [N.id]: s.id }))];
  if (method === 'GET' && seg.startsWith(N.zonesPre) && seg.endsWith(N.zonesSuf)) {
    const id = seg.slice(N.zonesPre.length, seg.length - N.zonesSuf.length);
    const site = acc.sites.find((s) => s.id === id);
    if (!site) return [404, { error: 'no such site' }];
    return [200, site.zones.map((u) => ({ [N.unitName]: u.name, [N.adapter]: statusOf(u) }))];
  }
  if (method === 'GET' && seg.startsWith(N.devicePre)) {
    let serial = seg.slice(N.devicePre.length);
    const caps = serial.endsWith(N.capsSuf);
    if (caps) serial = serial.slice(0, -N.capsSuf.length);
    const unit = findUnit(acc, serial);
    if (!unit) return [404, { error: 'no such unit' }];
    return [200, caps ? [unit.capabilities] : unit.details];
  }
  if (method === 'POST' && seg === N.command) {
    const unit = findUnit(acc, body[N.serial]);
    const cmds = Object(body[N.commands]);
    const keys = unit ? SETTABLE.filter((k) => k in cmds) : [];
    for (const k of keys) unit.status[k] = cmds[k];
    if (keys.length) io.to('unit:' + unit.serial).emit(N.status, statusOf(unit));
    return [200, { [N.results]: [{ [N.ok]: keys.length > 0 }] }];
  }
  return [404, { error: 'not found' }];
}

const server = http.createServer((req, res) => {
  const chunks = [];
  req.on('data', (c) => chunks.push(c));
  req.on('end', () => {
    const text = Buffer.concat(chunks).toString('utf8');
    let result;
    try {
      const body = text.trim() ? JSON.parse(text) : {};
      result = body && typeof body === 'object' ? route(req.method, req.url.split('?')[0], body, req.headers)
        : [400, { error: 'body must be a JSON object' }];
    } catch {
      result = [400, { error: 'bad JSON body' }];
    }
    console.log(`${req.method} ${req.url} ${result[0]}`);
    res.writeHead(result[0], { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(result[1]));
  });
});

const io = new Server(server);
io.use((socket, next) => {
  const acc = authorize(socket.handshake.headers.authorization);
  if (!acc) return next(new Error('unauthorized'));
  socket.data.acc = acc;
  next();
});
io.on('connection', (socket) => {
  const acc = socket.data.acc;
  socket.on(N.subscribe, (serial, session) => {
    if (serial === '' && session) socket.join('session:' + session);
    else if (findUnit(acc, serial)) socket.join('unit:' + serial);
  });
  socket.on(N.statusReq, (serial) => {
    const unit = findUnit(acc, serial);
    if (!unit) return;
    socket.emit(N.status, statusOf(unit));
    socket.emit(N.statusReq, { [N.serial]: serial, [N.connection]: unit.status.online ? 'online' : 'offline' });
  });
  socket.on(N.profileReq, (serial, kind) => {
    const unit = findUnit(acc, serial);
    if (unit && kind === N.firmwareKind) socket.emit(N.firmwareRep, { [N.serial]: serial, [N.firmware]: unit.firmware });
  });
});

server.listen(Number(process.argv[2]) || 0, '127.0.0.1', () => {
  console.log(`listening http://127.0.0.1:${server.address().port}`);
});
