// Stand-in for the MongoDB server that the Swiss Realtime Server uses (MongoRankedStore), for
// local runs and tests only. It is the in-memory MongoDB-wire server CongoServer from the npm
// package @push.rocks/smartmongo 2.2.0, plus the positional `$` update operator, which that
// server ignores. Data lives in memory and is lost when the process ends.
// Usage: node server.js [port]   (or env MONGO_STUB_PORT; default 2077). Listens on 127.0.0.1.
import { congodb } from '@push.rocks/smartmongo';

const { CongoServer, CommandRouter, UpdateEngine, QueryEngine, MemoryStorageAdapter, ObjectId } = congodb;
const FILTER = Symbol('filter');

// Remember each update's filter on the update document itself (a symbol key, so the library's
// Object.entries loops do not see it).
const route = CommandRouter.prototype.route;
CommandRouter.prototype.route = function (parsed) {
  const { commandName, command, documentSequences } = parsed;
  if (commandName === 'update') {
    const specs = documentSequences?.get('updates') ?? command.updates ?? [];
    for (const s of specs) if (s?.u && !Array.isArray(s.u)) s.u[FILTER] = s.q ?? {};
  } else if (commandName === 'findAndModify' && command.update && !Array.isArray(command.update)) {
    command.update[FILTER] = command.query ?? {};
  }
  return route.call(this, parsed);
};

// Before an update is applied to a document, replace each positional `arr.$` in its keys with
// `arr.<i>`, i being the first element of arr that the filter's conditions on arr match.
const applyUpdate = UpdateEngine.applyUpdate;
UpdateEngine.applyUpdate = function (doc, update, arrayFilters) {
  const filter = update?.[FILTER];
  if (!filter) return applyUpdate.call(this, doc, update, arrayFilters);
  const resolved = {};
  for (const [op, fields] of Object.entries(update)) {
    if (!op.startsWith('$') || !fields || typeof fields !== 'object') { resolved[op] = fields; continue; }
    resolved[op] = {};
    for (const [key, value] of Object.entries(fields)) {
      const m = key.match(/^(.+?)\.\$(?=\.|$)/);
      resolved[op][m ? m[1] + '.' + positionalIndex(doc, m[1], filter) + key.slice(m[0].length) : key] = value;
    }
  }
  return applyUpdate.call(this, doc, resolved, arrayFilters);
};

// The filter's conditions on arrayPath alone; $and/$or/$nor keep those of their branches.
function onArray(filter, arrayPath) {
  const kept = {};
  for (const [k, v] of Object.entries(filter)) {
    if (k === arrayPath || k.startsWith(arrayPath + '.')) kept[k] = v;
    else if (['$and', '$or', '$nor'].includes(k) && Array.isArray(v)) {
      const branches = v.map((b) => onArray(b, arrayPath)).filter((b) => Object.keys(b).length > 0);
      if (branches.length > 0) kept[k] = branches;
    }
  }
  return kept;
}

function positionalIndex(doc, arrayPath, filter) {
  const conditions = onArray(filter, arrayPath);
  const array = arrayPath.split('.').reduce((o, k) => (o == null ? undefined : o[k]), doc);
  if (Array.isArray(array) && Object.keys(conditions).length > 0) {
    // Test each element alone, as the only element of the array in an otherwise empty document.
    const i = array.findIndex((el) => QueryEngine.filter(
      [arrayPath.split('.').reduceRight((inner, k) => ({ [k]: inner }), [el])], conditions).length === 1);
    if (i >= 0) return i;
  }
  throw Object.assign(new Error('The positional operator did not find the match needed from the query.'),
    { code: 2, codeName: 'BadValue' });
}

// The library keys every document by its ObjectId's hex string and turns any other _id into an
// ObjectId, refusing strings such as server_config's "anti_cheat". Let string and number _ids
// stay as they are and key them by type and value.
for (const T of [String, Number]) {
  Object.defineProperty(T.prototype, 'toHexString', { value() { return typeof this.valueOf() + ':' + this; } });
}
const insertOne = MemoryStorageAdapter.prototype.insertOne;
MemoryStorageAdapter.prototype.insertOne = async function (dbName, collName, doc) {
  if (doc._id instanceof ObjectId || !['string', 'number'].includes(typeof doc._id)) return insertOne.call(this, dbName, collName, doc);
  const collection = this.ensureCollection(dbName, collName);
  if (collection.has(doc._id.toHexString())) throw new Error(`Duplicate key error: _id ${doc._id}`);
  collection.set(doc._id.toHexString(), { ...doc });
  return doc;
};

const port = Number(process.argv[2] || process.env.MONGO_STUB_PORT || 2077);
const host = '127.0.0.1';
const server = new CongoServer({ port, host });
await server.start();
console.log(`mongo stand-in listening on ${host}:${port}`);
for (const signal of ['SIGINT', 'SIGTERM']) {
  process.on(signal, async () => { await server.stop(); process.exit(0); });
}
