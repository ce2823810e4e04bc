#!/usr/bin/env node
// Stand-in for the Electron main process, used to run and test the .NET app locally.
// It plays both the main process and the renderer from a typed console: it starts a socket.io
// server on a free 127.0.0.1 port, spawns the built app with /electronPort and /electronWebPort
// (ElectronNET.API 13.5.1 connects back to it), answers the main-process calls the app makes,
// prints every message the app sends to the renderer, and sends typed lines `channel {json}` to
// the app as renderer IPC. The event names come from ElectronNET.API.dll 13.5.1.
// Run: node stubs/electron-host/host.js [--switch=value ...]   (type `help` for the commands)
// Tests: const { start } = require('./host'); const host = await start({ quiet: true, ... });
'use strict';
const http = require('http');
const net = require('net');
const fs = require('fs');
const os = require('os');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');
const { spawn } = require('child_process');
const { EventEmitter } = require('events');
const { Server } = require('socket.io');

const REPO = path.resolve(__dirname, '..', '..');
const DEFAULT_DLL = path.join(REPO, 'RenviRen', 'bin', 'Debug', 'net10.0', 'RenviRen.dll');
const DISPLAY = {
  id: '1', rotation: 0, scaleFactor: 1, touchSupport: 'unknown',
  bounds: { x: 0, y: 0, width: 1920, height: 1080 }, size: { width: 1920, height: 1080 },
  workArea: { x: 0, y: 0, width: 1920, height: 1040 }, workAreaSize: { width: 1920, height: 1040 },
};
// Typed/emitted app events -> the registration kind they answer (see onRegister).
const APP_EVENTS = {
  focus: 'app-browser-window-focus', blur: 'app-browser-window-blur', created: 'app-browser-window-created',
};
const HELP = `commands:
  <channel> [json]   send renderer IPC to the app (payload parsed as JSON, else sent as a string)
  focus | blur | created | activate | suspend | resume | session-end   emit that event to the app
  windows            show the windows and their state
  quit               end the app (SIGKILL) and the host
  help               this text
while a folder dialog is open, the next line answers it (empty line = cancelled)`;

const freePort = () => new Promise((resolve, reject) => {
  const srv = net.createServer();
  srv.once('error', reject);
  srv.listen(0, '127.0.0.1', () => { const { port } = srv.address(); srv.close(() => resolve(port)); });
});
const randomCode = () => crypto.randomBytes(16).toString('hex');
const isLoopback = (u) => {
  try { const h = new URL(u).hostname; return h === 'localhost' || h === '[::1]' || /^127\./.test(h); } catch { return false; }
};
const newer = (a, b) => { // is version a newer than b (numeric, dot separated)
  const pa = String(a).split(/[.-]/).map(Number), pb = String(b).split(/[.-]/).map(Number);
  for (let i = 0; i < Math.max(pa.length, pb.length); i++) {
    const x = pa[i] || 0, y = pb[i] || 0;
    if (x !== y) return x > y;
  }
  return false;
};
// App processes alive in this node process: SIGKILLed if it exits or is ended by a signal,
// since the app would otherwise keep trying to reconnect.
const live = new Set();
const killLive = () => { for (const p of live) { try { process.kill(p.pid, 'SIGKILL'); } catch { /* gone */ } } };
process.on('exit', killLive);
for (const sig of ['SIGINT', 'SIGTERM', 'SIGHUP']) {
  const h = () => {
    killLive();
    if (process.listenerCount(sig) === 1) { process.removeListener(sig, h); process.kill(process.pid, sig); }
  };
  process.on(sig, h);
}
const short = (v, n = 400) => { const s = JSON.stringify(v); return s && s.length > n ? s.slice(0, n) + '…' : s; };

// `--name=value` / `--name` -> { name: value }. A bare switch reads "true": the app bool.Parses
// every switch value (CommandLineArgumentHelper), where Electron would give "".
function parseSwitches(args) {
  const out = {};
  for (const a of args) {
    const m = /^--([^=]+)(?:=(.*))?$/.exec(a);
    if (m) out[m[1]] = m[2] === undefined ? 'true' : m[2];
  }
  return out;
}

class Host extends EventEmitter {
  constructor(o = {}) {
    super();
    const env = { ...process.env, ...(o.env || {}) };
    this.args = (o.args || []).filter((a) => a.startsWith('--'));
    this.switches = parseSwitches(this.args);
    this.env = o.env || {};
    this.quiet = !!o.quiet;
    this.verbose = o.verbose ?? !!process.env.HOST_VERBOSE;
    const cmd = o.appCmd || process.env.APP_CMD || ['dotnet', DEFAULT_DLL];
    this.appCmd = Array.isArray(cmd) ? cmd : cmd.split(/\s+/).filter(Boolean);
    const dll = this.appCmd.find((a) => /\.(dll|exe)$/i.test(a));
    this.cwd = o.cwd || process.env.APP_CWD || (dll ? path.dirname(path.resolve(dll)) : process.cwd());
    this.tmp = fs.mkdtempSync(path.join(os.tmpdir(), 'electron-host-'));
    this.desktopDir = o.desktopDir || process.env.HOST_DESKTOP_DIR || path.join(this.tmp, 'Desktop');
    this.appVersion = o.appVersion || env.HOST_APP_VERSION || '1.0.0';
    this.updateVersion = o.updateVersion || env.HOST_UPDATE_VERSION || null;
    this.ssoEmail = o.ssoEmail || env.HOST_SSO_EMAIL || 'sso.user@example.com';
    this.providerState = o.providerState ?? null; // state the Google stand-in answers with (null: the one given)
    // A page on this machine opened in the browser is answered after this pause, as a user takes a
    // moment there (the access grant: the app's first check comes before it, as the app expects).
    this.browserDelayMs = o.browserDelayMs ?? Number(env.HOST_BROWSER_DELAY_MS || 4000);
    this.dialogAnswers = [...(o.dialogAnswers || [])];
    this.interactive = !!o.interactive;
    this.startTimeoutMs = o.startTimeoutMs || 120000;
    this.messages = []; // renderer messages: { channel, args, window, at }
    this.calls = []; // every main-process call: { event, args, at }
    this.consumed = new Set(); // indices of messages already returned by waitFor
    this.waiters = [];
    this.pendingDialogs = [];
    this.relaunches = 0;
    this.installed = null; // set by autoUpdater quitAndInstall
    this.lastChannel = null; // last renderer IPC sent, names folder prompts
    this.proc = null;
    this.socket = null;
    this._resetRun();
  }

  log(...a) { if (!this.quiet) console.log(...a); }

  // State of one app process; a relaunch starts over like a new Electron main process would.
  _resetRun() {
    this.windows = new Map();
    this.nextWindowId = 1;
    this.channels = new Set();
    this.reg = {}; // registration kind -> Set of hash codes / window ids / listener names
    this.relaunchPending = false;
    this.downloaded = false;
    this.ready = new Promise((resolve, reject) => { this._ready = resolve; this._readyFail = reject; });
    this.ready.catch(() => {});
  }

  _regs(kind) { return this.reg[kind] || (this.reg[kind] = new Set()); }
  _emit(event, ...args) { if (this.socket) this.socket.emit(event, ...args); }

  async listen() {
    this.http = http.createServer();
    // Polling only: the library's old client never completes the websocket upgrade, and its
    // messages then stall for ~25 s.
    this.io = new Server(this.http, { allowEIO3: true, allowUpgrades: false, pingTimeout: 60000, maxHttpBufferSize: 1e8 });
    this.io.on('connection', (s) => this._onConnection(s));
    await new Promise((r) => this.http.listen(0, '127.0.0.1', r));
    this.port = this.http.address().port;
    this.webPort = await freePort();
    fs.mkdirSync(this.desktopDir, { recursive: true });
  }

  spawnApp() {
    this._resetRun();
    const [cmd, ...rest] = this.appCmd;
    const argv = [...rest, `/electronPort=${this.port}`, `/electronWebPort=${this.webPort}`, ...this.args];
    this.log(`[host] socket port ${this.port}, web port ${this.webPort}; starting: ${cmd} ${argv.join(' ')} (cwd ${this.cwd})`);
    const p = spawn(cmd, argv, { cwd: this.cwd, env: { ...process.env, ...this.env }, stdio: ['ignore', 'pipe', 'pipe'] });
    this.proc = p;
    live.add(p);
    this.tail = [];
    const pipe = (stream, prefix) => readline.createInterface({ input: stream }).on('line', (l) => {
      this.tail.push(l); if (this.tail.length > 40) this.tail.shift();
      this.log(prefix + l);
    });
    pipe(p.stdout, '[app] ');
    pipe(p.stderr, '[app!] ');
    p.on('error', (e) => this._readyFail(e));
    p.on('exit', (code, signal) => {
      this.log(`[host] app (pid ${p.pid}) ended: ${signal || code}`);
      live.delete(p);
      if (this.proc === p) this.proc = null;
      this._readyFail(new Error(`app ended before its main window was created (${signal || code}):\n${this.tail.join('\n')}`));
      this.emit('app-exit', { code, signal, pid: p.pid });
    });
    return this.ready;
  }

  // Ends the app by pid with SIGKILL (it does not end on SIGTERM while connected).
  killApp() {
    const p = this.proc;
    if (!p || p.exitCode !== null || p.signalCode !== null) return Promise.resolve();
    return new Promise((resolve) => { p.once('exit', () => resolve()); try { process.kill(p.pid, 'SIGKILL'); } catch { resolve(); } });
  }

  async _appExit(why) {
    const relaunch = this.relaunchPending;
    this.log(`[host] ${why}: ending the app${relaunch ? ', then starting it again (relaunch)' : ''}`);
    if (this.socket) this.socket.disconnect(true);
    this.socket = null;
    await this.killApp();
    if (relaunch) {
      this.relaunches++;
      this.spawnApp().then(() => this.emit('relaunched'), (e) => this.log(`[host] relaunch failed: ${e.message}`));
    } else {
      this.emit('ended', why);
    }
  }

  _onConnection(socket) {
    if (this.socket) this.socket.disconnect(true);
    this.socket = socket;
    this.log('[host] app connected');
    socket.onAny((event, ...args) => {
      this.calls.push({ event, args, at: Date.now() });
      const h = this.handlers[event];
      if (event === 'sendToIpcRenderer' || event === 'registerIpcMainChannel') { /* printed by their handlers */ }
      else if (event.startsWith('register')) { if (this.verbose) this.log(`-> ${event} ${short(args)}`); }
      else this.log(`-> ${event} ${short(args)}${h ? '' : '   (no answer: unknown to the stand-in)'}`);
      if (event.startsWith('register-') && !h) this._regs(event).add(args[0]);
      if (h) {
        try { h.apply(this, args); } catch (e) { this.log(`[host] error handling ${event}: ${e.stack}`); }
      }
    });
    socket.on('disconnect', (r) => { if (this.socket === socket) { this.log(`[host] app disconnected (${r})`); this.socket = null; } });
  }

  _window(id) {
    const w = this.windows.get(Number(id));
    if (!w) this.log(`[host] no window ${id}`);
    return w || {};
  }

  _recordMessage(win, channel, rest) {
    // The renderer's listener gets (event, ...rest), as Electron's webContents.send(channel, ...data).
    const args = rest;
    const msg = { channel, args, window: win && win.id, at: Date.now() };
    this.messages.push(msg);
    this.log(`<- ${channel} ${short(args, 2000)}`);
    this.emit('message', msg);
    this._checkWaiters();
  }

  // --- renderer side -------------------------------------------------------------------------
  send(channel, payload) {
    if (!this.channels.has(channel)) this.log(`[host] note: the app has not registered "${channel}"`);
    this.lastChannel = channel;
    this.log(`-> ipc ${channel}${payload === undefined ? '' : ' ' + short(payload)}`);
    // As ElectronNET's host does: emit(channel, [event.preventDefault(), args]); nulls are dropped.
    this._emit(channel, [null, payload === undefined ? null : payload]);
  }

  waitFor(channel, predicate = () => true, timeoutMs = 15000) {
    return new Promise((resolve, reject) => {
      const w = { channel, predicate, resolve, reject };
      w.timer = setTimeout(() => {
        this.waiters = this.waiters.filter((x) => x !== w);
        reject(new Error(`timeout after ${timeoutMs} ms waiting for renderer message "${channel}"`));
      }, timeoutMs);
      this.waiters.push(w);
      this._checkWaiters();
    });
  }

  _checkWaiters() {
    for (const w of [...this.waiters]) {
      const i = this.messages.findIndex((m, idx) => !this.consumed.has(idx) && m.channel === w.channel && w.predicate(m.args, m));
      if (i < 0) continue;
      this.consumed.add(i);
      clearTimeout(w.timer);
      this.waiters = this.waiters.filter((x) => x !== w);
      w.resolve(this.messages[i].args);
    }
  }

  emitEvent(name) {
    if (APP_EVENTS[name]) {
      for (const hash of this._regs(`register-${APP_EVENTS[name]}-event`)) this._emit(APP_EVENTS[name] + hash);
    } else if (name === 'activate') {
      for (const listener of this._regs('app-on:activate')) this._emit(listener, true); // hasVisibleWindows
    } else if (name === 'suspend' || name === 'resume') {
      if (this._regs(`register-pm-${name}`).size) this._emit(`pm-${name}`);
    } else if (name === 'session-end') {
      for (const id of this._regs('register-browserWindow-session-end')) this._emit(`browserWindow-session-end${id}`);
    } else {
      throw new Error(`unknown event ${name}`);
    }
    this.log(`[host] emitted ${name}`);
  }

  async stop() {
    if (this.stopped) return;
    this.stopped = true;
    this.relaunchPending = false;
    for (const w of this.waiters) { clearTimeout(w.timer); w.reject(new Error('host stopped')); }
    this.waiters = [];
    await this.killApp();
    if (this.rl) this.rl.close();
    if (this.io) await new Promise((r) => this.io.close(() => r()));
    fs.rmSync(this.tmp, { recursive: true, force: true });
  }

  // --- folder dialogs: answered from the queue, else asked on the console, else cancelled -----
  _dialog(options, guid) {
    const title = (options && options.title) || this.lastChannel || 'a folder';
    const answer = (line) => {
      const p = (line || '').trim();
      this.log(`[host] dialog for ${title}: ${p ? p : 'cancelled'}`);
      // The library URL-decodes each path, so they are sent encoded.
      this._emit(`showOpenDialogComplete${guid}`, p ? [encodeURIComponent(p)] : []);
    };
    if (this.dialogAnswers.length) return answer(this.dialogAnswers.shift());
    if (!this.interactive) return answer('');
    this.pendingDialogs.push(answer);
    process.stdout.write(`folder for ${title}? `);
  }

  // --- shell.openExternal: plays the browser (and the sign-in provider) -----------------------
  async _openExternal(url) {
    let u;
    try { u = new URL(url); } catch { return this.log(`[host] not a URL: ${url}`); }
    const q = u.searchParams;
    const redirect = q.get('redirect_uri');
    try {
      if (u.hostname === 'accounts.google.com' && redirect) {
        const to = new URL(redirect);
        to.searchParams.set('code', randomCode());
        to.searchParams.set('state', this.providerState ?? (q.get('state') || ''));
        await this._fetch(to.toString(), { redirect: 'manual' }, 'google sign-in redirect');
      } else if (u.hostname === 'appleid.apple.com' && redirect) {
        // response_mode=form_post: the provider's page POSTs the result to redirect_uri.
        const b64 = (o) => Buffer.from(JSON.stringify(o)).toString('base64url');
        const idToken = `${b64({ alg: 'none', kid: 'stand-in' })}.${b64({
          iss: 'https://appleid.apple.com', aud: q.get('client_id'), sub: `stand-in.${this.ssoEmail}`,
          email: this.ssoEmail, email_verified: 'true', nonce: q.get('nonce'), iat: Math.floor(Date.now() / 1000),
        })}.`;
        const body = new URLSearchParams({ code: randomCode(), id_token: idToken, state: q.get('state') || '' });
        await this._fetch(redirect, {
          method: 'POST', redirect: 'manual', body: body.toString(),
          headers: { 'content-type': 'application/x-www-form-urlencoded' },
        }, 'apple sign-in form_post');
      } else if (isLoopback(url)) {
        await new Promise((r) => setTimeout(r, this.browserDelayMs));
        await this._fetch(url, {}, 'browser');
      } else {
        this.log(`[host] (browser) would open ${url}; not contacted`);
      }
    } catch (e) {
      this.log(`[host] browser: ${url} failed: ${e.message}`);
    }
  }

  async _fetch(url, init, what) {
    if (!isLoopback(url)) return this.log(`[host] ${what}: ${url} is not on this machine; not contacted`);
    const res = await fetch(url, init);
    const text = await res.text();
    this.log(`[host] ${what}: ${init.method || 'GET'} ${url} -> ${res.status} ${short(text, 200)}`);
    this.emit('browser', { url, status: res.status, body: text });
  }
}

// Main-process calls: socket event name -> handler (this = Host). Replies as the library expects.
Host.prototype.handlers = {
  registerIpcMainChannel(channel) {
    this.channels.add(channel);
    if (this.verbose) this.log(`-> registerIpcMainChannel ${channel}`);
  },
  sendToIpcRenderer(win, channel, ...rest) { this._recordMessage(win, channel, rest); },
  createBrowserWindow(options, url) {
    const id = this.nextWindowId++;
    const isMain = this.windows.size === 0;
    this.windows.set(id, { id, options, url, visible: options.show !== false, closable: true, loads: [url] });
    this.log(`[host] window ${id} created (${url})`);
    this._emit('BrowserWindowCreated', id);
    // Electron fires app 'browser-window-created' in the constructor; sent after the id here,
    // so that the app's handler already finds the window in its list.
    setTimeout(() => {
      for (const hash of this._regs('register-app-browser-window-created-event')) this._emit(`app-browser-window-created${hash}`);
      if (isMain) this._ready(this);
    }, 50);
  },
  browserWindowSetBounds(id, bounds) { Object.assign(this._window(id), { bounds }); },
  browserWindowSetPosition(id, x, y) { Object.assign(this._window(id), { position: { x, y } }); },
  browserWindowSetSkipTaskbar(id, skip) { Object.assign(this._window(id), { skipTaskbar: skip }); },
  browserWindowHide(id) { Object.assign(this._window(id), { visible: false }); },
  browserWindowShow(id) { Object.assign(this._window(id), { visible: true }); },
  browserWindowSetAlwaysOnTop(id, flag) { Object.assign(this._window(id), { alwaysOnTop: flag }); },
  browserWindowSetClosable(id, closable) { Object.assign(this._window(id), { closable }); },
  browserWindowRemoveMenu(id) { Object.assign(this._window(id), { menuRemoved: true }); },
  browserWindowDestroy(id) {
    this.windows.delete(Number(id));
    this._emit('BrowserWindowClosed', [...this.windows.keys()]);
  },
  browserWindowLoadURL(id, url) {
    const w = this._window(id);
    w.url = url; (w.loads = w.loads || []).push(url);
    let u; try { u = new URL(url); } catch { return; }
    const redirect = u.searchParams.get('redirect_uri');
    // A Facebook dialog: play the provider and finish a load on redirect_uri?code&state.
    if (/(^|\.)facebook\.com$/.test(u.hostname) && redirect) {
      const to = new URL(redirect);
      to.searchParams.set('code', randomCode());
      to.searchParams.set('state', u.searchParams.get('state') || '');
      w.url = to.toString(); w.loads.push(w.url);
      this.log(`[host] (facebook) window ${id} redirected to ${w.url}`);
    }
    if (this._regs('register-webContents-didFinishLoad').has(Number(id))) {
      setTimeout(() => this._emit(`webContents-didFinishLoad${id}`), 20);
    }
  },
  'register-webContents-didFinishLoad'(id) { this._regs('register-webContents-didFinishLoad').add(Number(id)); },
  'webContents-getUrl'(id) { this._emit(`webContents-getUrl${id}`, this._window(id).url || ''); },
  'webContents-session-clearCache'(id, guid) { this._emit(`webContents-session-clearCache-completed${guid}`); },
  'screen-getPrimaryDisplay'() { this._emit('screen-getPrimaryDisplayCompleted', DISPLAY); },
  showOpenDialog(win, options, guid) { this._dialog(options, guid); },
  'shell-openPath'(p) {
    this.log(`[host] (shell) would open the path ${p}`);
    this._emit('shell-openPathCompleted', '');
  },
  'shell-openExternal'(url) {
    this._emit('shell-openExternalCompleted', '');
    setTimeout(() => this._openExternal(url), 100);
  },
  appGetPath(name) {
    const map = { desktop: this.desktopDir, temp: os.tmpdir(), home: path.join(this.tmp, 'home') };
    const dir = map[name] || path.join(this.tmp, name);
    fs.mkdirSync(dir, { recursive: true });
    this._emit('appGetPathCompleted', dir);
  },
  appCommandLineHasSwitch(name) { this._emit('appCommandLineHasSwitchCompleted', name in this.switches); },
  appCommandLineGetSwitchValue(name) { this._emit('appCommandLineGetSwitchValueCompleted', this.switches[name] ?? ''); },
  'register-app-on-event'(eventName, listener) { this._regs(`app-on:${eventName}`).add(listener); },
  appRelaunch() { this.relaunchPending = true; this.log('[host] relaunch requested: the next exit starts the app again'); },
  appExit(code) { this._appExit(`app exit(${code})`); },
  appQuit() { this._appExit('app quit'); },
  autoUpdaterCheckForUpdates(guid) {
    const regs = (e) => this._regs(`register-autoUpdater-${e}-event`);
    for (const h of regs('checking-for-update')) this._emit(`autoUpdater-checking-for-update${h}`);
    const available = this.updateVersion && newer(this.updateVersion, this.appVersion);
    const info = { version: available ? this.updateVersion : this.appVersion, files: [], releaseNotes: [] };
    if (!available) {
      for (const h of regs('update-not-available')) this._emit(`autoUpdater-update-not-available${h}`, info);
      return this._emit(`autoUpdaterCheckForUpdatesComplete${guid}`, { updateInfo: info });
    }
    for (const h of regs('update-available')) this._emit(`autoUpdater-update-available${h}`, info);
    this._emit(`autoUpdaterCheckForUpdatesComplete${guid}`, { updateInfo: info });
    if (this.downloaded) return;
    this.downloaded = true;
    this.log(`[host] update ${info.version} available (app ${this.appVersion}); downloaded`);
    setTimeout(() => { for (const h of regs('update-downloaded')) this._emit(`autoUpdater-update-downloaded${h}`, info); }, 100);
  },
  autoUpdaterQuitAndInstall(isSilent, isForceRunAfter) {
    this.installed = { version: this.updateVersion, isSilent, isForceRunAfter };
    this._appExit('autoUpdater quitAndInstall');
  },
};
// Calls that need no answer; recorded (and printed) only.
for (const e of ['quit-app-window-all-closed-event', 'browserWindowSetMenuBarVisibility', 'browserWindowSetAutoHideMenuBar',
  'webContentsOpenDevTools', 'browserWindowFocus', 'browserWindowCenter', 'appFocus', 'appShow', 'appHide']) {
  Host.prototype.handlers[e] = () => {};
}

async function start(opts = {}) {
  const host = new Host(opts);
  await host.listen();
  const timer = setTimeout(() => host._readyFail(new Error(`app did not create its main window within ${host.startTimeoutMs} ms`)), host.startTimeoutMs);
  try {
    await host.spawnApp();
  } catch (e) {
    await host.stop();
    throw e;
  } finally {
    clearTimeout(timer);
  }
  return host;
}

function runConsole(host) {
  host.interactive = true;
  const rl = host.rl = readline.createInterface({ input: process.stdin, terminal: false });
  rl.on('line', (line) => {
    if (host.pendingDialogs.length) return host.pendingDialogs.shift()(line);
    const m = /^\s*(\S+)\s*(.*)$/.exec(line);
    if (!m) return;
    const [, cmd, rest] = m;
    if (cmd === 'help') return console.log(HELP);
    if (cmd === 'quit') return host.stop().then(() => process.exit(0));
    if (cmd === 'windows') return console.log(JSON.stringify([...host.windows.values()], null, 1));
    if (['focus', 'blur', 'created', 'activate', 'suspend', 'resume', 'session-end'].includes(cmd)) return host.emitEvent(cmd);
    let payload;
    if (rest) { try { payload = JSON.parse(rest); } catch { payload = rest; } }
    host.send(cmd, payload);
  });
}

if (require.main === module) {
  const host = new Host({ args: process.argv.slice(2), interactive: true });
  host.on('app-exit', ({ code }) => setTimeout(() => { if (!host.proc) { host.stop().then(() => process.exit(code ?? 0)); } }, 300));
  host.listen().then(() => {
    runConsole(host);
    host.spawnApp().then(() => host.log('[host] main window created; type `help` for the commands'), () => {});
  });
}

module.exports = { start, Host, parseSwitches };
