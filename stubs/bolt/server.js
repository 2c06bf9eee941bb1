// Stand-in for the companion service "Bolt" that src/Core/BoltPresenceBridge.cs talks to, for
// local runs and tests only. Node, no dependencies; state lives in memory.
// Protocol (as the bridge writes it): one line per command, fields joined by '|':
//   [secret|]COMMAND|base64(userId)|base64(field)...   -> one reply line.
// The bridge opens one connection per command; a connection that sends more lines gets one
// reply per line. Every line received is printed with its fields decoded.
// Env: BOLT_PRESENCE_BRIDGE_PORT (default 2233), BOLT_PRESENCE_BRIDGE_SECRET (optional).
'use strict';
const net = require('net');

const port = Number(process.env.BOLT_PRESENCE_BRIDGE_PORT) > 0 ? Number(process.env.BOLT_PRESENCE_BRIDGE_PORT) : 2233;
const secret = process.env.BOLT_PRESENCE_BRIDGE_SECRET || '';

const FIELDS = {
  SET: ['user', 'room', 'region', 'appVersion', 'mode', 'gameVersion'],
  CLEAR: ['user', 'room'],
  STATTRACK: ['user', 'def', 'inv', 'value'],
  STATTRACK_SET: ['user', 'def', 'inv', 'value'],
  STATTRACK_GET: ['user', 'def', 'inv'],
  STATTRACK_RESOLVE: ['user', 'defs'],
  XP_SYNC: ['user'],
  BP_MATCH: ['user', 'match', 'kills', 'headshots', 'completed', 'won', 'source'],
  CURRENCY: ['user', 'currency', 'old', 'new'],
  POSTMATCH_ITEM: ['user', 'match', 'def'],
  SANCTION: ['user', 'banCode', 'until', 'reason', 'source'],
};

const state = {
  presence: {},   // user -> { room, region, appVersion, mode, gameVersion, at }
  stattrack: {},  // user -> { "def,inv": value }
  xpSyncs: {},    // user -> count
  bpMatches: [],  // { user, match, kills, headshots, completed, won, source }
  currency: {},   // user -> { currencyId: latest value }
  postMatchItems: [], // { user, match, def }
  sanctions: [],  // { user, banCode, until, reason, source }
};

const isInt = (s) => /^-?\d+$/.test(s);

function handle(cmd, f) {
  const u = f.user;
  switch (cmd) {
    case 'SET':
      state.presence[u] = { room: f.room, region: f.region, appVersion: f.appVersion, mode: f.mode, gameVersion: f.gameVersion, at: new Date().toISOString() };
      return 'OK';
    case 'CLEAR':
      // A clear for a room the user already left (a newer SET) keeps the newer presence.
      if (state.presence[u] && (!f.room || state.presence[u].room === f.room)) delete state.presence[u];
      return 'OK';
    case 'STATTRACK':
    case 'STATTRACK_SET':
      if (!isInt(f.def) || !isInt(f.inv) || !isInt(f.value)) return 'ERR|args';
      (state.stattrack[u] ??= {})[`${+f.def},${+f.inv}`] = Math.max(0, +f.value);
      return cmd === 'STATTRACK' ? 'OK' : `OK|${Math.max(0, +f.value)}`;
    case 'STATTRACK_GET': {
      if (!isInt(f.def) || !isInt(f.inv)) return 'ERR|args';
      const v = state.stattrack[u]?.[`${+f.def},${+f.inv}`];
      return v === undefined ? 'MISS|' : `OK|${v}`;
    }
    case 'STATTRACK_RESOLVE': {
      const defs = new Set((f.defs || '').split(',').filter(isInt).map(Number));
      const rows = Object.entries(state.stattrack[u] || {})
        .map(([k, v]) => [...k.split(',').map(Number), v])
        .filter(([def]) => defs.has(def))
        .sort((a, b) => a[0] - b[0] || a[1] - b[1]);
      return rows.length ? 'OK|' + rows.map((r) => r.join(',')).join(';') : 'MISS|';
    }
    case 'XP_SYNC':
      state.xpSyncs[u] = (state.xpSyncs[u] || 0) + 1;
      return 'OK';
    case 'BP_MATCH':
      state.bpMatches.push({ ...f });
      return 'OK';
    case 'CURRENCY':
      (state.currency[u] ??= {})[f.currency] = Number(f.new);
      return 'OK';
    case 'POSTMATCH_ITEM':
      state.postMatchItems.push({ ...f });
      return 'OK';
    case 'SANCTION':
      state.sanctions.push({ ...f });
      return 'OK|1';
    default:
      return 'OK';
  }
}

function reply(line) {
  let parts = line.split('|');
  if (secret) {
    if (parts[0] !== secret) return { reply: 'ERR|auth', shown: '(bad or missing secret)' };
    parts = parts.slice(1);
  }
  const [cmd, ...raw] = parts;
  const names = FIELDS[cmd] || [];
  const f = {};
  raw.forEach((b64, i) => { f[names[i] || `f${i}`] = Buffer.from(b64, 'base64').toString('utf8'); });
  return { reply: handle(cmd, f), shown: `${cmd} ${JSON.stringify(f)}` };
}

const server = net.createServer((socket) => {
  let buffer = '';
  socket.setEncoding('utf8');
  socket.on('data', (chunk) => {
    buffer += chunk;
    let nl;
    while ((nl = buffer.indexOf('\n')) >= 0) {
      const line = buffer.slice(0, nl).replace(/\r$/, '');
      buffer = buffer.slice(nl + 1);
      if (!line) continue;
      const r = reply(line);
      console.log(`${new Date().toISOString()} ${r.shown} -> ${r.reply.length > 200 ? r.reply.slice(0, 200) + '...' : r.reply}`);
      socket.write(r.reply + '\n');
    }
  });
  socket.on('error', () => {});
});

server.listen(port, '127.0.0.1', () => {
  console.log(`bolt stand-in listening on 127.0.0.1:${port}${secret ? ' (secret required)' : ''}`);
});
for (const signal of ['SIGINT', 'SIGTERM']) process.on(signal, () => process.exit(0));
