// Settings, first run, auto-configuration and window jobs, through the host and API stand-ins.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { startAll, until } = require('./harness');

let run, first;
before(async () => { run = first = await startAll(); });
after(async () => { await run.host.stop(); await first.stop(); });

const ask = async (channel, reply, payload) => {
  run.host.send(channel, payload);
  return run.host.waitFor(reply, undefined, 30000);
};
const json = async (channel, reply, payload) => JSON.parse((await ask(channel, reply, payload))[0]);
const window = () => run.host.windows.get(1);
const dir = (...p) => { const d = path.join(run.home, ...p); fs.mkdirSync(d, { recursive: true }); return d; };

test('get-first-run-settings and get-first-run-tasks on a fresh database', async () => {
  assert.deepStrictEqual(await json('get-first-run-settings', 'get-first-run-settings-successful'), { isFirstRun: true });
  assert.deepStrictEqual(await json('get-first-run-tasks', 'get-first-run-tasks-successful'),
    { isAutoConfigurationComplete: false, isFirstTimeSetupDialogShownComplete: false });
});

test('the four folder choices answer the folder picked in the host dialog, or nothing when cancelled', async () => {
  for (const kind of ['private-sync', 'public-sync', 'downloads', 'bulk-upload']) {
    const channel = `settings-choose-${kind}-directory`;
    const picked = dir('picked', kind);
    run.host.dialogAnswers.push(picked);
    assert.deepStrictEqual(await ask(channel, `${channel}-successful`), [picked]);
    assert.deepStrictEqual(await ask(channel, `${channel}-successful`), []);
  }
});

test('first sign-in auto-configures <desktop>/Garrinex/Private as the private folder', async () => {
  await ask('authentication-login-garrinex', 'authentication-login-successful', { email: 'ada@example.test', password: 'ada-password' });
  const auto = path.join(run.home, 'Desktop', 'Garrinex', 'Private');
  assert.ok(fs.existsSync(auto));
  assert.strictEqual((await json('load-user-settings-request', 'load-user-settings-response')).privateDirectory, auto);
  assert.strictEqual((await json('get-first-run-tasks', 'get-first-run-tasks-successful')).isAutoConfigurationComplete, true);
});

test('settings-save stores the folders, updates the sync status and removes the empty auto-configured folder', async () => {
  const folders = {
    PrivateDirectory: dir('Private'), PublicDirectory: dir('Public'), DownloadsDirectory: dir('Downloads'),
    BulkUploadDirectory: dir('Bulk'), BulkUploadCSV: path.join(run.home, 'bulk.csv'),
  };
  const saved = await json('settings-save', 'settings-save-successful', folders);
  assert.strictEqual(saved.privateDirectory, folders.PrivateDirectory);
  await run.host.waitFor('sync-status-update', (a) => JSON.parse(a[0]).syncStatuses.some((s) => s.path === folders.PrivateDirectory), 30000);
  await until(() => !fs.existsSync(path.join(run.home, 'Desktop', 'Garrinex')));
  const loaded = await json('load-user-settings-request', 'load-user-settings-response');
  assert.deepStrictEqual(loaded, {
    privateDirectory: folders.PrivateDirectory, publicDirectory: folders.PublicDirectory, downloadsDirectory: folders.DownloadsDirectory,
    bulkUploadDirectory: folders.BulkUploadDirectory, apiUrl: `${run.url}/api/`, bulkUploadCSV: folders.BulkUploadCSV,
  });
});

test('settings-save rejects equal folders, nested folders and a root bulk folder with the built message', async () => {
  const base = { PrivateDirectory: dir('Private'), PublicDirectory: dir('Public'), DownloadsDirectory: dir('Downloads'), BulkUploadDirectory: dir('Bulk'), BulkUploadCSV: '' };
  const failed = async (change) => (await ask('settings-save', 'settings-save-failed', { ...base, ...change }))[0];
  assert.strictEqual(await failed({ PublicDirectory: base.PrivateDirectory }), 'The private folder cannot be the same as the public folder');
  assert.strictEqual(await failed({ DownloadsDirectory: path.join(base.PublicDirectory, 'In') }), 'The downloads folder cannot be a subfolder of the public folder');
  assert.strictEqual(await failed({ BulkUploadDirectory: '/' }), 'The bulk upload folder chosen cannot be a root directory. Please choose another folder.');
});

test('use-compact-window and use-full-window size, place and flag the main window; blur in compact view hides it', async () => {
  run.host.send('use-compact-window');
  await until(() => window().skipTaskbar === true);
  assert.deepStrictEqual([window().bounds.width, window().bounds.height, window().position], [323, 498, { x: 1597, y: 534 }]);
  run.host.emitEvent('blur');
  await until(() => window().visible === false);
  run.host.send('use-full-window');
  await until(() => window().skipTaskbar === false);
  assert.deepStrictEqual([window().bounds.width, window().bounds.height, window().position], [800, 645, { x: 560, y: 217 }]);
});

test('activate brings the window to the front; hide-window hides it', async () => {
  run.host.emitEvent('activate');
  await until(() => window().visible === true);
  assert.ok(run.host.calls.some((c) => c.event === 'browserWindowSetAlwaysOnTop' && c.args[1] === true));
  run.host.send('hide-window');
  await until(() => window().visible === false);
});

test('set-first-time-setup-dialog-shown is kept; the next start is no first run', async () => {
  run.host.send('set-first-time-setup-dialog-shown');
  await until(async () => (await json('get-first-run-tasks', 'get-first-run-tasks-successful')).isFirstTimeSetupDialogShownComplete);
  await run.host.stop();
  run = await startAll({ home: run.home, server: run.server });
  assert.deepStrictEqual(await json('get-first-run-settings', 'get-first-run-settings-successful'), { isFirstRun: false });
  assert.deepStrictEqual(await json('get-first-run-tasks', 'get-first-run-tasks-successful'),
    { isAutoConfigurationComplete: true, isFirstTimeSetupDialogShownComplete: true });
});

test('app-is-ready-to-close ends the program', async () => {
  const ended = new Promise((r) => run.host.once('app-exit', r));
  run.host.send('app-is-ready-to-close');
  await ended;
  assert.ok(run.host.calls.some((c) => c.event === 'appExit'));
});
