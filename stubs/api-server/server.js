// Stand-in for the sync web API used by the desktop sync client, to run and test the client locally.
// Node 20, `http` only, no dependencies, listens on 127.0.0.1 only. One port serves:
//   /api/...       the API (Api.UrlBase)          /events     analytics events (Api.EventsUrl)
//   /site/...      the site pages the client opens  /storage/<key>  signed storage addresses (PUT/GET bytes)
//   /_admin/...    introspection and test controls (see ADMIN below)
// State (accounts, tokens, models with history, saved models, events, logs, sync info) is kept for real
// in a data folder: <dataDir>/state.json plus stored bytes under <dataDir>/storage and <dataDir>/saved.
// Content rules of models/validate-files (a stand-in for real geometry analysis), one per line, any case:
//   `assembly: a.stl, b.stl` or `depends: a.stl, b.stl`  -> the file is an assembly with those sub-parts;
//   `uses: tex.png` or `mtllib x.mtl`                    -> dependencies only (not an assembly).
// Run: node stubs/api-server/server.js  (API_PORT, API_DATA_DIR, API_SAVED_DIR, API_SEND_LOGS=1)
// JS:  require('./server').start({port, dataDir, savedDir, quiet}) -> {port, url, close(), state()}
'use strict';
const http = require('http'), fs = require('fs'), path = require('path');
const crypto = require('crypto'), readline = require('readline');

const SEED_DIR = path.join(__dirname, 'seed');
const rnd = (n = 16) => crypto.randomBytes(n).toString('hex');
const sha1 = (b) => crypto.createHash('sha1').update(b).digest('hex');
const now = () => new Date().toISOString();
const base = (p) => String(p ?? '').split(/[\\/]/).pop();
const low = (s) => String(s ?? '').toLowerCase();
// Request bodies come camelCase (web defaults / JsonProperty) or PascalCase: first letters are lowered.
const camel = (v) => Array.isArray(v) ? v.map(camel) : v && typeof v === 'object'
  ? Object.fromEntries(Object.entries(v).map(([k, x]) => [k[0].toLowerCase() + k.slice(1), camel(x)])) : v;
class HttpError extends Error { constructor(status, message) { super(message); this.status = status; } }
const R = (status, body, headers = {}) => ({ __reply: true, status, body, headers });
const html = (title, text) => R(200, `<!doctype html><html><head><title>${title}</title></head>` +
  `<body><h1>${title}</h1><p>${text}</p><p><small>sync web API stand-in</small></p></body></html>`,
{ 'content-type': 'text/html; charset=utf-8' });

// ---- minimal zip writer (stored, no compression) for saved models seeded from a folder ----
const CRC = Array.from({ length: 256 }, (_, n) => { for (let k = 0; k < 8; k++) n = n & 1 ? 0xEDB88320 ^ (n >>> 1) : n >>> 1; return n >>> 0; });
const crc32 = (b) => { let c = ~0; for (const x of b) c = CRC[(c ^ x) & 255] ^ (c >>> 8); return ~c >>> 0; };
function zip(entries) {
  const out = [], cen = []; let off = 0;
  for (const { name, data } of entries) {
    const n = Buffer.from(name), crc = crc32(data), l = Buffer.alloc(30), c = Buffer.alloc(46);
    l.writeUInt32LE(0x04034b50, 0); l.writeUInt16LE(20, 4); l.writeUInt16LE(0x0800, 6); l.writeUInt16LE(0x21, 12);
    l.writeUInt32LE(crc, 14); l.writeUInt32LE(data.length, 18); l.writeUInt32LE(data.length, 22); l.writeUInt16LE(n.length, 26);
    c.writeUInt32LE(0x02014b50, 0); c.writeUInt16LE(20, 4); c.writeUInt16LE(20, 6); c.writeUInt16LE(0x0800, 8); c.writeUInt16LE(0x21, 14);
    c.writeUInt32LE(crc, 16); c.writeUInt32LE(data.length, 20); c.writeUInt32LE(data.length, 24); c.writeUInt16LE(n.length, 28); c.writeUInt32LE(off, 42);
    out.push(l, n, data); cen.push(c, n); off += 30 + n.length + data.length;
  }
  const cd = Buffer.concat(cen), e = Buffer.alloc(22);
  e.writeUInt32LE(0x06054b50, 0); e.writeUInt16LE(entries.length, 8); e.writeUInt16LE(entries.length, 10);
  e.writeUInt32LE(cd.length, 12); e.writeUInt32LE(off, 16);
  return Buffer.concat([...out, cd, e]);
}
const listFiles = (dir, pre = '') => fs.readdirSync(dir, { withFileTypes: true }).sort((a, b) => a.name < b.name ? -1 : 1)
  .flatMap(d => d.isDirectory() ? listFiles(path.join(dir, d.name), pre + d.name + '/')
    : [{ name: pre + d.name, data: fs.readFileSync(path.join(dir, d.name)) }]);

// ---- validate-files rules ----
function inspect(bytes) {
  const subs = [], deps = []; let asm = false;
  for (const line of (bytes || Buffer.alloc(0)).toString('utf8').split(/\r?\n/)) {
    const m = /^\s*(assembly|depends|uses)\s*:(.*)$/i.exec(line) || /^\s*(mtllib)\s+(.+)$/i.exec(line);
    if (!m) continue;
    const names = m[2].split(',').map(s => s.trim()).filter(Boolean), kind = low(m[1]);
    if (kind === 'assembly' || kind === 'depends') { asm = true; subs.push(...names); }
    deps.push(...names);
  }
  return { asm, subs: [...new Set(subs)], deps: [...new Set(deps)] };
}
function validate(fileNames, read) {
  const info = new Map(fileNames.map(f => [f, inspect(read(f))]));
  const byBase = new Map(fileNames.map(f => [low(base(f)), f]));
  const find = (s) => byBase.get(low(base(s)));
  const desc = (f, seen) => ({ filename: f, name: base(f), subs: seen.has(f) ? [] : (info.get(f)?.subs || []).map(s =>
    find(s) && find(s) !== f ? desc(find(s), new Set([...seen, f])) : { filename: s, name: base(s), subs: [] }) });
  const nested = new Set([...info].flatMap(([f, i]) => i.subs.map(find).filter(g => g && g !== f)));
  const rank = (f) => info.get(f).asm ? (nested.has(f) ? 1 : 0) : 2; // top-level assembly first: the client reads [0]
  return [...fileNames].sort((a, b) => rank(a) - rank(b)).map(f => {
    const i = info.get(f);
    return { filename: f, isAssembly: i.asm, modelId: sha1(f).slice(0, 12),
      parts: [...new Set((i.asm ? [f, ...i.subs] : []).flatMap(s => find(s) ? [base(s), find(s)] : [base(s)]))], // an assembly's parts include its own file
      dependencies: i.deps, missingDependencies: i.deps.filter(d => !find(d)), modelDescription: desc(f, new Set()) };
  });
}

function freshState() {
  const seed = JSON.parse(fs.readFileSync(path.join(SEED_DIR, 'accounts.json'), 'utf8'));
  return { grantAccount: seed.grantAccount, accounts: seed.accounts.map(a => ({ avatarUrl: '', ...a })),
    tokens: {}, twoFactorCodes: {}, grants: {}, appleHandshakes: {}, models: {}, assetGroups: {}, saved: [],
    downloadsRecorded: [], flags: { sendLogsEnabled: false }, logsUploaded: [], syncInfo: {}, events: [],
    next: { account: 1 + Math.max(100, ...seed.accounts.map(a => a.id)), model: 1001, assetGroup: 1, saved: 1 } };
}

async function start({ port = 0, dataDir, savedDir, quiet = false } = {}) {
  dataDir = path.resolve(dataDir || process.env.API_DATA_DIR || path.join(__dirname, 'data'));
  savedDir = path.resolve(savedDir || process.env.API_SAVED_DIR || path.join(SEED_DIR, 'saved-models'));
  const stateFile = path.join(dataDir, 'state.json'), storeDir = path.join(dataDir, 'storage');
  fs.mkdirSync(storeDir, { recursive: true });
  let S = fs.existsSync(stateFile) ? JSON.parse(fs.readFileSync(stateFile, 'utf8')) : freshState();
  if (process.env.API_SEND_LOGS !== undefined) S.flags.sendLogsEnabled = process.env.API_SEND_LOGS === '1';
  let failDownloads = 0, origin = '';
  const savedPaths = {};
  const log = (...a) => { if (!quiet) console.log(...a); };
  const save = () => { fs.writeFileSync(stateFile + '.tmp', JSON.stringify(S, null, 1)); fs.renameSync(stateFile + '.tmp', stateFile); };

  function seedSaved() {
    fs.mkdirSync(path.join(dataDir, 'saved'), { recursive: true });
    let names = []; try { names = fs.readdirSync(savedDir).filter(n => !n.startsWith('.')).sort(); } catch { /* no folder */ }
    for (const n of names) {
      let file = n, full = path.join(savedDir, n);
      if (fs.statSync(full).isDirectory()) { file = n + '.zip'; const z = path.join(dataDir, 'saved', file); fs.writeFileSync(z, zip(listFiles(full))); full = z; }
      let e = S.saved.find(s => s.file === file);
      if (!e) { const id = S.next.saved++; e = { id, modelId: 5000 + id, file, identifier: encodeURIComponent(file.replace(/\.[^.]*$/, '')), unsaved: false }; S.saved.push(e); }
      e.versionSha = sha1(fs.readFileSync(full)); savedPaths[file] = full;
    }
  }
  seedSaved(); save();

  // ---- helpers over state ----
  const findAccount = (n) => S.accounts.find(a => n && (low(a.email) === low(n) || low(a.username) === low(n)));
  const pub = (a) => ({ id: a.id, email: a.email, username: a.username });
  const issue = (a) => { const t = rnd(24); S.tokens[t] = a.id; return t; };
  const signIn = (a) => ({ token: { token: issue(a), user: pub(a) }, needsOtpToken: false, message: null });
  const grantAccount = () => findAccount(S.grantAccount) || S.accounts[0];
  const need = (ctx) => { if (!ctx.user) throw new HttpError(401, 'missing or unknown bearer token'); return ctx.user; };
  const storePath = (key) => {
    const segs = String(key).split('/');
    if (segs.some(s => !s || s === '.' || s === '..' || s.includes('\0') || s.includes('\\'))) throw new HttpError(400, 'bad storage key');
    return path.join(storeDir, ...segs);
  };
  const readStored = (key) => { try { return fs.readFileSync(storePath(key)); } catch { return null; } };
  const encKey = (key) => key.split('/').map(encodeURIComponent).join('/');
  const uploadUrls = (kind, b) => {
    const sha0 = sha1(rnd() + (b.modelId ?? '')), used = new Set();
    return (b.fileNames || []).map((f, i) => {
      const name = base(f), sha = used.has(name) ? sha1(sha0 + i) : sha0; used.add(name);
      const key = `uploads/${kind}/${sha}/${name}`;
      return { fileName: f, newFileName: key, signedUrl: `${origin}/storage/${encKey(key)}` };
    });
  };
  const model = (ctx, id) => {
    const m = S.models[id];
    if (!m || m.deleted || m.ownerId !== need(ctx).id) throw new HttpError(404, `model ${id} not found`);
    return m;
  };
  const view = ({ history, ownerId, deleted, ...v }) => v;
  const newPart = (p) => ({ filename: p.filename, partIdentifier: p.partIdentifier || crypto.randomUUID(),
    name: p.name || base(p.filename), originalFileName: p.originalFileName || base(p.filename),
    originalPartName: p.originalPartName || p.originalFileName || base(p.filename), size: p.size || 0, isPrimary: !!p.isPrimary, parts: [] });
  const fileEntry = (a) => ({ filename: a.filename, name: a.name || base(a.filename),
    originalFilename: a.originalFilename || base(a.filename), caption: a.caption || '', size: a.size || 0 });
  const mergeFiles = (list, add) => { for (const a of (add || []).map(fileEntry)) {
    const i = list.findIndex(x => base(x.filename) === base(a.filename)); if (i < 0) list.push(a); else list[i] = a; } };
  const pushHistory = (m, phy, message) => {
    const prev = m.history.length ? m.history[m.history.length - 1].changes : [];
    m.history.push({ createdDateUtc: now(), message, changes: m.parts.map(p => ({ filename: p.filename,
      phyndexerId: phy[p.filename] || prev.find(c => c.filename === p.filename)?.phyndexerId || crypto.randomUUID() })) });
  };
  const setFields = (m, b, keys) => { for (const k of keys) if (b[k] !== undefined && b[k] !== null) m[k] = b[k]; };
  const deleteModel = (id) => { const m = S.models[id]; if (!m || m.deleted) return false; m.deleted = true; m.deletedDateUtc = now(); save(); return true; };
  const unsave = (modelId) => { const e = S.saved.find(s => s.modelId === Number(modelId) && !s.unsaved); if (!e) return false; e.unsaved = true; save(); return true; };
  const savedList = () => S.saved.filter(s => !s.unsaved).sort((a, b) => a.id - b.id);
  const publicState = () => ({ ...S, accounts: S.accounts.map(({ password, ...a }) => a), failDownloads });

  // ---- routes: [method, path regex, handler(ctx, ...captures)] ----
  const routes = [
    // sign-in
    ['GET', /^\/api\/auth\/presession$/, () => R(200, {}, { 'set-cookie': `presession=${rnd(12)}; Path=/` })],
    ['POST', /^\/api\/auth$/, ({ body: b }) => {
      const a = findAccount(b.username);
      if (!a || a.password !== b.password) throw new HttpError(401, 'wrong user name or password');
      if (a.twoFactorEnabled) {
        if (!b.otpToken) return { token: null, needsOtpToken: true, message: null };
        if (S.twoFactorCodes[a.email] !== String(b.otpToken).trim()) throw new HttpError(401, 'wrong two-factor code');
        delete S.twoFactorCodes[a.email];
      }
      return signIn(a);
    }],
    ['POST', /^\/api\/auth\/request-2fa-token$/, ({ body: b }) => {
      const a = findAccount(b.userNameOrEmail);
      if (!a) throw new HttpError(404, 'unknown account');
      const code = String(crypto.randomInt(0, 1e6)).padStart(6, '0');
      S.twoFactorCodes[a.email] = code;
      console.log(`2FA code for ${a.email}: ${code}`);
      return {};
    }],
    ['POST', /^\/api\/auth\/(google|facebook)$/, ({ body: b }) => {
      if (!b.code) throw new HttpError(401, 'no code from the provider');
      return signIn(grantAccount());
    }],
    ['POST', /^\/api\/auth\/signin-handshake-apple$/, ({ body: b }) => {
      if (!b.state) throw new HttpError(400, 'state missing');
      let user = null; try { user = b.user ? camel(typeof b.user === 'string' ? JSON.parse(b.user) : b.user) : null; } catch { /* bad user JSON */ }
      S.appleHandshakes[b.state] = { idToken: b.id_token || b.idToken || null, code: b.code || null, user, at: now() };
      return html('Signed in with Apple', 'You can close this window and return to the sync client.');
    }],
    ['GET', /^\/api\/auth\/signin-handshake-apple\/([^/]+)$/, (ctx, st) => {
      const h = S.appleHandshakes[st];
      if (!h) throw new HttpError(404, 'handshake pending');
      return { idToken: h.idToken, user: h.user };
    }],
    ['POST', /^\/api\/auth\/apple$/, ({ body: b }) => {
      if (!b.idToken) throw new HttpError(401, 'no id token');
      const a = findAccount(b.user?.email) || grantAccount();
      const code = JSON.stringify({ TOKEN: issue(a), user: pub(a) });
      return R(302, '', { location: `${origin}/site/apple-done?code=${encodeURIComponent(code)}` });
    }],
    // users
    ['POST', /^\/api\/users$/, ({ body: b }) => {
      if (!b.email || !b.password) return { message: 'E-mail and password are required.' };
      if (findAccount(b.email) || findAccount(b.username)) return { message: 'That e-mail or username is already taken.' };
      const a = { id: S.next.account++, email: b.email, username: b.username || b.email.split('@')[0],
        fullName: [b.firstName, b.lastName].filter(Boolean).join(' ') || null, password: b.password,
        twoFactorEnabled: !!b.twoFactorEnabled, avatarUrl: '', registrationCode: b.registrationCode ?? null,
        notificationSettings: b.profile?.notificationSettings || [], createdDateUtc: now() };
      S.accounts.push(a);
      return pub(a);
    }],
    ['GET', /^\/api\/users\/current$/, (ctx) => {
      const a = need(ctx);
      return { id: a.id, username: a.username, fullName: a.fullName ?? null, email: a.email,
        profile: { avatarUrl: a.avatarUrl ?? '' }, isStripeAccountFullySetup: false };
    }],
    ['GET', /^\/api\/users\/access-grant\/([^/]+)\/check$/, (ctx, v) => {
      const g = S.grants[v];
      if (!g) throw new HttpError(404, 'not granted yet');
      if (g.denied) throw new HttpError(401, 'access denied');
      const a = S.accounts.find(x => x.id === g.accountId);
      g.token ||= issue(a);
      return { TOKEN: g.token, user: pub(a) };
    }],
    // upload and models
    ['POST', /^\/api\/models\/upload-urls$/, (ctx) => (need(ctx), uploadUrls('models', ctx.body))],
    ['POST', /^\/api\/attachments\/upload-urls$/, (ctx) => (need(ctx), uploadUrls('attachments', ctx.body))],
    ['POST', /^\/api\/models\/validate-files$/, (ctx) => (need(ctx), validate(ctx.body.fileNames || [], readStored))],
    ['POST', /^\/api\/models\/detect-primary-part$/, (ctx) => {
      need(ctx);
      const f = validate(ctx.body.fileNames || [], readStored).find(v => v.isAssembly)?.filename || '';
      return R(200, JSON.stringify(f), { 'content-type': 'application/json; charset=utf-8' }); // a JSON string
    }],
    ['POST', /^\/api\/asset-groups$/, (ctx) => {
      const id = S.next.assetGroup++;
      S.assetGroups[id] = { id, ownerId: need(ctx).id, assets: ctx.body.assets || [], polls: 0, createdDateUtc: now() };
      return id;
    }],
    ['GET', /^\/api\/asset-groups\/(\d+)\/status$/, (ctx, id) => {
      const g = S.assetGroups[id];
      if (!g || g.ownerId !== need(ctx).id) throw new HttpError(404, 'asset group not found');
      return { status: g.polls++ === 0 ? 'Pending' : 'Complete' };
    }],
    ['POST', /^\/api\/models\/deleted$/, (ctx) => {
      const u = need(ctx);
      return (ctx.body.modelIds || []).filter(id => id != null).map(Number)
        .filter(id => { const m = S.models[id]; return !m || m.deleted || m.ownerId !== u.id; });
    }],
    ['POST', /^\/api\/models$/, (ctx) => {
      const b = ctx.body, u = need(ctx), ag = ctx.query.get('assetGroupId');
      if (ag && !S.assetGroups[ag]) throw new HttpError(400, `asset group ${ag} not found`);
      const id = S.next.model++;
      const m = { id, ownerId: u.id, name: b.name ?? '', description: b.description ?? '', isPublic: !!b.isPublic,
        folderId: b.folderId ?? '', category: b.category ?? '', secondaryCategory: b.secondaryCategory ?? '',
        license: b.license ?? '', tags: b.tags || [], aggregatorId: b.aggregatorId ?? null, assetGroupId: ag ? Number(ag) : null,
        parts: (b.parts || []).map(newPart), attachments: (b.attachments || []).map(fileEntry),
        referenceFiles: (b.referenceFiles || []).map(fileEntry), createdDateUtc: now(), deleted: false, history: [] };
      pushHistory(m, {}, 'Initial upload');
      S.models[id] = m;
      return [id];
    }],
    ['GET', /^\/api\/models\/(\d+)$/, (ctx, id) => view(model(ctx, id))],
    ['GET', /^\/api\/models\/(\d+)\/history$/, (ctx, id) =>
      model(ctx, id).history.map(h => ({ createdDateUtc: h.createdDateUtc, message: h.message, changes: h.changes }))],
    ['POST', /^\/api\/models\/(\d+)\/versions$/, (ctx, id) => {
      const m = model(ctx, id), b = ctx.body, phy = {};
      let parts = m.parts.map(p => ({ ...p }));
      for (const e of b.events || []) {
        if (e.phyndexerId && e.filename) phy[e.filename] = e.phyndexerId;
        if (e.action === 'deletedPart') parts = parts.filter(p => e.partIdentifier ? p.partIdentifier !== e.partIdentifier
          : p.filename !== e.filename && base(p.filename) !== base(e.filename));
        else if (e.action === 'replacedPart' && parts.some(p => p.partIdentifier === e.partIdentifier)) {
          const p = parts.find(x => x.partIdentifier === e.partIdentifier);
          Object.assign(p, { filename: e.filename, name: e.name || base(e.filename), size: e.size ?? p.size });
        } else if (e.action === 'replacedPart' || e.action === 'addedPart') parts.push(newPart({ ...e, partIdentifier: null }));
      }
      if (Array.isArray(b.parts) && b.parts.length) parts = b.parts.map(newPart);
      Object.assign(m, { parts, sha: b.sha ?? m.sha ?? null, aggregatorId: b.aggregatorId ?? m.aggregatorId });
      pushHistory(m, phy, b.message || 'New version');
      return view(m);
    }],
    ['POST', /^\/api\/v2\/models\/(\d+)\/versions$/, (ctx, id) => {
      const m = model(ctx, id);
      m.parts = (ctx.body.files || []).map((f, i) => {
        const old = m.parts.find(p => base(p.filename) === base(f.filename));
        return { ...(old || newPart({ ...f, isPrimary: i === 0 })), filename: f.filename, name: base(f.filename), size: f.size || 0 };
      });
      pushHistory(m, {}, 'New version (v2)');
      return view(m);
    }],
    ['PUT', /^\/api\/models\/(\d+)$/, (ctx, id) => {
      const m = model(ctx, id), b = ctx.body;
      setFields(m, b, ['name', 'description', 'material', 'height', 'isPublic', 'weight', 'category', 'license', 'folderId']);
      mergeFiles(m.attachments, b.attachments); mergeFiles(m.referenceFiles, b.referenceFiles);
      return view(m);
    }],
    ['PUT', /^\/api\/v4\/models\/(\d+)$/, (ctx, id) => {
      const m = model(ctx, id);
      setFields(m, ctx.body, ['name', 'description', 'category', 'secondaryCategory', 'tags']);
      return view(m);
    }],
    // saved models
    ['GET', /^\/api\/saved-models$/, (ctx) => {
      need(ctx);
      const q = ctx.query, size = Number(q.get('pageSize')) || 10, page = Number(q.get('page')) || 0, from = Number(q.get('startingId')) || 0;
      return { savedModels: savedList().filter(s => s.id > from).slice(page * size, (page + 1) * size).map(s => ({
        id: s.id, modelId: s.modelId, versionSha: s.versionSha, identifier: s.identifier,
        downloadUrl: `${origin}/storage/saved/${encodeURIComponent(s.file)}` })) };
    }],
    ['GET', /^\/api\/saved-models\/ids$/, (ctx) => {
      need(ctx);
      const ids = savedList().map(s => s.modelId), size = Number(ctx.query.get('pageSize')) || 1000, page = Number(ctx.query.get('page')) || 0;
      return { savedModelIds: ids.slice(page * size, (page + 1) * size), total: { pages: Math.max(1, Math.ceil(ids.length / size)), entries: ids.length } };
    }],
    ['POST', /^\/api\/saved-models\/(\d+)\/record-download$/, (ctx, mid) => {
      const u = need(ctx);
      if (!S.saved.some(s => s.modelId === Number(mid))) throw new HttpError(404, 'not a saved model');
      S.downloadsRecorded.push({ modelId: Number(mid), accountId: u.id, at: now() });
      return {};
    }],
    // logs and sync information
    ['GET', /^\/api\/system\/sync-send-logs-enabled$/, () => ({ enabled: !!S.flags.sendLogsEnabled })],
    ['POST', /^\/api\/system\/sync-logs-upload-urls$/, ({ body: b }) => {
      const dev = base(b.deviceId) || 'unknown-device';
      return (b.fileNames || []).map(f => ({ fileName: f, newFileName: base(f),
        signedUrl: `${origin}/storage/logs/${encodeURIComponent(dev)}/${encodeURIComponent(base(f))}` }));
    }],
    ['POST', /^\/api\/system\/sync-information$/, (ctx) => {
      const u = need(ctx), b = ctx.body;
      if (!b.syncId) throw new HttpError(400, 'syncId missing');
      S.syncInfo[b.syncId] = { syncId: b.syncId, hasDownloadDirectory: !!b.hasDownloadDirectory, accountId: u.id, at: now() };
      return {};
    }],
    // events (raw body, keys kept as sent)
    ['POST', /^\/events$/, (ctx) => {
      let b; try { b = JSON.parse(ctx.raw.toString('utf8')); } catch { throw new HttpError(400, 'invalid JSON'); }
      if (!Array.isArray(b?.events)) throw new HttpError(400, 'expected {"events":[...]}');
      S.events.push(...b.events);
      return {};
    }],
    // site pages
    ['GET', /^\/site\/profile\/sync-client-access-grant$/, (ctx) => {
      const v = ctx.query.get('verifierCode'), a = grantAccount(), deny = ctx.query.get('deny') === '1';
      if (!v) throw new HttpError(400, 'verifierCode missing');
      S.grants[v] = { accountId: a.id, syncVersion: ctx.query.get('syncVersion'), denied: deny, token: null, at: now() };
      return deny ? html('Access denied', 'The sync client was denied access.') : html('Access granted', `The sync client may now sign in as ${a.email}.`);
    }],
    ['GET', /^\/site\/facebook-redirect$/, () => html('Facebook sign-in', 'Returning to the sync client...')],
    ['GET', /^\/site\/apple-done$/, () => html('Apple sign-in done', 'Returning to the sync client...')],
    ['GET', /^\/site\/.*$/, (ctx) => html('Site page', `Stand-in page for ${ctx.path}`)],
    // storage
    ['PUT', /^\/storage\/(.+)$/, (ctx, key) => {
      if (key.startsWith('saved/')) throw new HttpError(403, 'saved models are read-only');
      const p = storePath(key);
      fs.mkdirSync(path.dirname(p), { recursive: true }); fs.writeFileSync(p, ctx.raw);
      const m = /^logs\/([^/]+)\/([^/]+)$/.exec(key);
      if (m) S.logsUploaded.push({ deviceId: m[1], fileName: m[2], size: ctx.raw.length, contentType: ctx.req.headers['content-type'] || null, at: now() });
      return R(200, '');
    }],
    ['GET', /^\/storage\/(.+)$/, (ctx, key) => {
      let p;
      if (key.startsWith('saved/')) {
        if (failDownloads > 0) { failDownloads--; throw new HttpError(500, 'download failure requested by /_admin/fail-download'); }
        p = savedPaths[key.slice(6)];
      } else p = storePath(key);
      if (!p || !fs.existsSync(p)) throw new HttpError(404, 'no such object');
      return R(200, fs.readFileSync(p), { 'content-type': 'application/octet-stream' });
    }],
    // admin
    ['GET', /^\/_admin\/state$/, () => publicState()],
    ['GET', /^\/_admin\/2fa-code\/([^/]+)$/, (ctx, n) => {
      const a = findAccount(n); if (!a || !S.twoFactorCodes[a.email]) throw new HttpError(404, 'no code issued');
      return { email: a.email, code: S.twoFactorCodes[a.email] };
    }],
    ['POST', /^\/_admin\/reset$/, () => {
      S = freshState(); fs.rmSync(storeDir, { recursive: true, force: true }); fs.mkdirSync(storeDir, { recursive: true });
      failDownloads = 0; seedSaved(); return { reset: true };
    }],
    ['POST', /^\/_admin\/delete-model\/(\d+)$/, (ctx, id) => { if (!deleteModel(id)) throw new HttpError(404, 'no such model'); return { deleted: Number(id) }; }],
    ['POST', /^\/_admin\/unsave\/(\d+)$/, (ctx, id) => { if (!unsave(id)) throw new HttpError(404, 'not saved'); return { unsaved: Number(id) }; }],
    ['POST', /^\/_admin\/fail-download\/(\d+)$/, (ctx, n) => { failDownloads = Number(n); return { failDownloads }; }],
    ['POST', /^\/_admin\/flags$/, ({ body: b }) => { if (b.sendLogsEnabled !== undefined) S.flags.sendLogsEnabled = !!b.sendLogsEnabled; return S.flags; }],
  ];

  async function handle(req, res) {
    const t0 = Date.now(), url = new URL(req.url, 'http://127.0.0.1');
    const chunks = []; for await (const c of req) chunks.push(c);
    const raw = Buffer.concat(chunks);
    let status = 500;
    const send = (r) => {
      status = r.status;
      const isBuf = Buffer.isBuffer(r.body), isStr = typeof r.body === 'string';
      const data = isBuf || isStr ? r.body : JSON.stringify(r.body);
      res.writeHead(r.status, { 'x-cloud-trace-context': rnd(16) + '/1;o=1',
        ...(isBuf || isStr ? {} : { 'content-type': 'application/json; charset=utf-8' }), ...r.headers });
      res.end(data);
    };
    try {
      const ctx = { req, raw, query: url.searchParams, path: url.pathname, body: {}, user: null };
      const auth = /^Bearer\s+(\S+)/i.exec(req.headers.authorization || '');
      if (auth && S.tokens[auth[1]]) ctx.user = S.accounts.find(a => a.id === S.tokens[auth[1]]) || null;
      if (raw.length && !url.pathname.startsWith('/storage/') && url.pathname !== '/events') {
        const text = raw.toString('utf8');
        if (/x-www-form-urlencoded/i.test(req.headers['content-type'] || '')) ctx.body = Object.fromEntries(new URLSearchParams(text));
        else { try { ctx.body = camel(JSON.parse(text)) ?? {}; } catch { throw new HttpError(400, 'invalid JSON body'); } }
      }
      const found = routes.find(([m, re]) => m === req.method && re.test(url.pathname));
      if (!found) throw new HttpError(404, `no route for ${req.method} ${url.pathname}`);
      let caps;
      try { caps = found[1].exec(url.pathname).slice(1).map(decodeURIComponent); } catch { throw new HttpError(400, 'bad path'); }
      const out = await found[2](ctx, ...caps);
      send(out && out.__reply ? out : R(200, out));
      save();
    } catch (e) {
      if (!(e instanceof HttpError)) console.error(e);
      send(R(e.status || 500, { message: e.message }));
    }
    log(`${req.method} ${url.pathname}${url.search} -> ${status} (${Date.now() - t0} ms)`);
  }

  const server = http.createServer((req, res) => { handle(req, res).catch(e => { console.error(e); res.destroy(); }); });
  await new Promise((ok, fail) => { server.once('error', fail); server.listen(port, '127.0.0.1', ok); });
  const actual = server.address().port;
  origin = `http://127.0.0.1:${actual}`;
  return {
    port: actual, url: origin, dataDir, savedDir,
    state: () => JSON.parse(JSON.stringify(publicState())),
    deleteModel, unsave, setSendLogs: (on) => { S.flags.sendLogsEnabled = !!on; save(); },
    close: () => new Promise(ok => { server.close(() => ok()); server.closeAllConnections(); }),
  };
}

module.exports = { start };

if (require.main === module) {
  const HELP = 'commands: delete-model <id> | unsave <modelId> | send-logs on|off | state | help | quit';
  start({ port: Number(process.env.API_PORT) || 5180 }).then(api => {
    const u = api.url, st = api.state(), grant = st.accounts.find(a => low(a.email) === low(st.grantAccount));
    console.log(`sync web API stand-in on ${u}  (data: ${api.dataDir})`);
    console.log(`  API ${u}/api/   events ${u}/events   site ${u}/site/   storage ${u}/storage/<key>`);
    console.log(`  admin: GET ${u}/_admin/state, GET /_admin/2fa-code/<email>, POST /_admin/reset, /_admin/delete-model/<id>,`);
    console.log('         /_admin/unsave/<modelId>, /_admin/fail-download/<n>, /_admin/flags {"sendLogsEnabled":true}');
    console.log(`  accounts: ${st.accounts.map(a => `${a.email}${a.twoFactorEnabled ? ' (2FA)' : ''}`).join(', ')}; access grant -> ${grant?.email}`);
    console.log(`  saved models: ${st.saved.filter(s => !s.unsaved).map(s => `${s.modelId}=${s.file}`).join(', ') || 'none'}; send logs ${st.flags.sendLogsEnabled ? 'on' : 'off'}`);
    console.log(`  ${HELP}`);
    const rl = readline.createInterface({ input: process.stdin });
    rl.on('line', line => {
      const [cmd, arg] = line.trim().split(/\s+/);
      if (!cmd) return;
      if (cmd === 'delete-model') console.log(api.deleteModel(arg) ? `model ${arg} deleted` : `no model ${arg}`);
      else if (cmd === 'unsave') console.log(api.unsave(arg) ? `model ${arg} removed from saved models` : `model ${arg} is not saved`);
      else if (cmd === 'send-logs' && (arg === 'on' || arg === 'off')) { api.setSendLogs(arg === 'on'); console.log(`send logs ${arg}`); }
      else if (cmd === 'state') console.log(JSON.stringify(api.state(), null, 1));
      else if (cmd === 'quit' || cmd === 'exit') api.close().then(() => process.exit(0));
      else console.log(HELP);
    });
  }).catch(e => { console.error(e.message); process.exit(1); });
}
