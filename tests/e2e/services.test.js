// Background services: send logs, send sync information, daily restart, automatic update.
// The restart and update runs give the app a faster clock (libfaketime, `apt-get install faketime`).
'use strict';
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const os = require('os');
const path = require('path');
const api = require('../../stubs/api-server/server.js');
const { startAll, admin, until, faketime } = require('./harness');

const today = new Date().toISOString().slice(0, 10);
const logDir = (home) => path.join(home, '.renviren', 'logs');
const logText = (home) => fs.readdirSync(logDir(home)).map((f) => fs.readFileSync(path.join(logDir(home), f), 'utf8')).join('');

// Starts the app on a home and an API stand-in that outlive it, waits for its start to finish, ends it.
async function startAndStop(home, server, during = async () => {}) {
  const run = await startAll({ home, server });
  try { await during(run); } finally { await run.stop(); }
}

test('send logs: with the flag on, the five newest non-empty daily logs are uploaded once a day', { timeout: 180000 }, async () => {
  const home = fs.mkdtempSync(path.join(os.tmpdir(), 'e2e-home-'));
  fs.mkdirSync(logDir(home), { recursive: true });
  for (let day = 1; day <= 5; day++) fs.writeFileSync(path.join(logDir(home), `log2024010${day}.txt`), `day ${day}`);
  const server = await api.start({ port: 0, dataDir: path.join(home, 'api-data'), quiet: true });
  try {
    await startAndStop(home, server);
    assert.deepStrictEqual(server.state().logsUploaded, [], 'flag off: nothing sent');
    await admin(server.url, 'flags', { sendLogsEnabled: true });
    await startAndStop(home, server);
    const todays = `log${today.replaceAll('-', '')}.txt`;
    const sent = server.state().logsUploaded;
    assert.deepStrictEqual(sent.map((l) => l.fileName), [todays, 'log20240105.txt', 'log20240104.txt', 'log20240103.txt', 'log20240102.txt']);
    assert.ok(sent.every((l) => l.contentType === 'text/plain' && l.size > 0));
    assert.strictEqual(fs.readFileSync(path.join(server.dataDir, 'storage', 'logs', sent[1].deviceId, 'log20240105.txt'), 'utf8'), 'day 5');
    await startAndStop(home, server);
    assert.strictEqual(server.state().logsUploaded.length, 5, 'sent once a day');
  } finally { await server.close(); fs.rmSync(home, { recursive: true, force: true }); }
});

test('send sync information: a signed-in program sends its one sync client id and whether a downloads folder is set', { timeout: 180000 }, async () => {
  const home = fs.mkdtempSync(path.join(os.tmpdir(), 'e2e-home-'));
  const server = await api.start({ port: 0, dataDir: path.join(home, 'api-data'), quiet: true });
  try {
    await startAndStop(home, server, async (run) => {
      run.host.send('authentication-login-garrinex', { email: 'ada@example.test', password: 'ada-password' });
      await run.host.waitFor('authentication-login-successful', undefined, 30000);
      fs.mkdirSync(path.join(home, 'Downloads'));
      run.host.send('settings-save', { DownloadsDirectory: path.join(home, 'Downloads') });
      await run.host.waitFor('settings-save-successful', undefined, 30000);
    });
    assert.deepStrictEqual(server.state().syncInfo, {}, 'nothing is sent before a start with a signed-in user');
    await startAndStop(home, server);
    const [first] = Object.values(server.state().syncInfo);
    assert.match(first.syncId, /^[0-9a-f-]{36}$/);
    assert.deepStrictEqual([first.hasDownloadDirectory, first.accountId], [true, 101]);
    await startAndStop(home, server);
    const after = Object.values(server.state().syncInfo);
    assert.strictEqual(after.length, 1, 'the same id every time');
    assert.notStrictEqual(after[0].at, first.at);
  } finally { await server.close(); fs.rmSync(home, { recursive: true, force: true }); }
});

test('daily restart: in the 03:50-04:00 window the program stores the date and is relaunched, once a day', { timeout: 180000 }, async () => {
  // The app's clock starts at 03:30 and runs 60 times faster: the 8-minute checks come every 8 s.
  const run = await startAll({ env: { ...faketime, FAKETIME: `@${today} 03:30:00 x60`, Serilog__MinimumLevel: 'Verbose' } });
  try {
    await run.host.waitFor('app-really-is-closing', undefined, 90000);
    assert.ok(run.host.relaunchPending);
    assert.strictEqual([...run.host.windows.values()][0].closable, true);
    const text = logText(run.home);
    const at = (line) => [...text.matchAll(new RegExp(`${today} (\\d\\d:\\d\\d):\\d\\d\\.\\d+ \\S+ \\[\\w+\\] ${line}`, 'g'))].map((m) => m[1]);
    assert.ok(at('Not the right time to restart, skipping').every((t) => t < '03:50'));
    const [restartAt] = at('Daily restart service is restarting Sync');
    assert.ok(restartAt >= '03:50' && restartAt < '04:00', restartAt);

    run.host.send('app-is-ready-to-close');
    await until(() => run.host.relaunches === 1 && run.host.windows.size === 1, 60000);
    // The relaunched app starts at 03:30 again; its first check finds today's date stored.
    await until(() => logText(run.home).includes('Already restarted today, skipping'), 60000);
  } finally { await run.stop(); }
});

test('automatic update: no newer version does nothing; a newer one is downloaded, announced and installed', { timeout: 180000 }, async () => {
  // Checks every minute of an app clock that runs 10 times faster (every 6 s).
  const run = await startAll({ env: { ...faketime, FAKETIME: '+0 x10', AutoUpdate__Enabled: 'true', AutoUpdate__CheckIntervalInMinutes: '1' } });
  try {
    const checks = () => run.host.calls.filter((c) => c.event === 'autoUpdaterCheckForUpdates').length;
    await until(checks, 60000);
    run.host.updateVersion = '1.0.1';
    const checked = checks();
    assert.ok(!run.host.messages.some((m) => m.channel === 'close-app-updating') && run.host.installed === null);

    await run.host.waitFor('close-app-updating', undefined, 60000);
    assert.ok(checks() > checked);
    assert.strictEqual([...run.host.windows.values()][0].closable, true);
    await until(() => run.host.installed, 30000);
    assert.deepStrictEqual(run.host.installed, { version: '1.0.1', isSilent: true, isForceRunAfter: true });
    assert.ok(run.server.state().events.some((e) => e.event_type === 'renviren - upgrading' && e.event_properties.version === '1.0.1'));
  } finally { await run.stop(); }
});

test('automatic update: an update downloaded while no window is open is not installed, and the program keeps running', { timeout: 120000 }, async () => {
  const run = await startAll({ env: { ...faketime, FAKETIME: '+0 x10', AutoUpdate__Enabled: 'true', AutoUpdate__CheckIntervalInMinutes: '1' } });
  try {
    run.host.handlers.browserWindowDestroy.call(run.host, 1); // the window is closed, as Electron reports it
    run.host.updateVersion = '1.0.1';
    await until(() => run.server.state().events.some((e) => e.event_type === 'renviren - upgrading'), 60000);
    await new Promise((r) => setTimeout(r, 3000));
    assert.ok(run.host.proc, 'the program is still running');
    assert.strictEqual(run.host.installed, null);
  } finally { await run.stop(); }
});
