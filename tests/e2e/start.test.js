// The start and the small IPC jobs, through the host and API stand-ins.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { startAll, until } = require('./harness');

let run;
before(async () => { run = await startAll(); });
after(async () => { await run.stop(); });

const ask = async (channel, reply, payload) => {
  run.host.send(channel, payload);
  return (await run.host.waitFor(reply, undefined, 15000))[0];
};
const events = () => run.server.state().events;

test('start: the database is created, every handler registered and the main window opened', () => {
  assert.ok(fs.existsSync(path.join(run.home, '.renviren', 'renviren.db')));
  for (const channel of ['authentication-login-garrinex', 'settings-save', 'sync-status-retrieve-status', 'bulk-upload-press-bulk-upload', 'record-log']) {
    assert.ok(run.host.channels.has(channel), channel);
  }
  assert.strictEqual(run.host.windows.size, 1);
});

test('load-app-options-request answers the app options', async () => {
  assert.deepStrictEqual(JSON.parse(await ask('load-app-options-request', 'load-app-options-response')), { isDebugModeEnabled: false, supportedFileTypes: null });
});

test('load-logged-in-user-request answers null when nobody is signed in', async () => {
  assert.strictEqual(JSON.parse(await ask('load-logged-in-user-request', 'load-logged-in-user-response')), null);
});

test('request-dotnet-env answers the settings the renderer needs', async () => {
  const env = JSON.parse(await ask('request-dotnet-env', 'send-dotnet-env'));
  assert.strictEqual(env.Api.UrlBase, `${run.url}/api/`);
  assert.strictEqual(env.FileSync.TetherIntervalInSeconds, 300);
});

test('record-log writes the entry to the log file', async () => {
  run.host.send('record-log', { Level: 'warning', Message: 'hello from the renderer', Data: { n: 1 } });
  const logs = path.join(run.home, '.renviren', 'logs');
  await until(() => fs.readdirSync(logs).some((f) => fs.readFileSync(path.join(logs, f), 'utf8').includes('hello from the renderer')));
  assert.ok(fs.readdirSync(logs).every((f) => /^log\d{8}\.txt$/.test(f)));
});

test('send-event reaches the events address with device id, sync version and operating system', async () => {
  run.host.send('send-event', { event_type: 'renderer test event', event_properties: { page: 'home' } });
  const sent = await until(() => events().find((e) => e.event_type === 'renderer test event'));
  assert.ok(sent.device_id);
  assert.deepStrictEqual(sent.event_properties, { page: 'home', syncVersion: '1.0.0', operatingSystem: 'linux' });
});

test('debug-tools-open-logs-folder asks the host to open the log folder', async () => {
  run.host.send('debug-tools-open-logs-folder');
  const call = await until(() => run.host.calls.find((c) => c.event === 'shell-openPath'));
  assert.strictEqual(path.resolve(call.args[0]), path.join(run.home, '.renviren', 'logs'));
});

test('power suspend and resume reach the events address', async () => {
  run.host.emitEvent('suspend');
  run.host.emitEvent('resume');
  await until(() => events().some((e) => e.state === 'renviren - system suspend') && events().some((e) => e.state === 'renviren - system resume'));
});

test('window focus, blur and activate reach their handlers', async () => {
  run.host.send('use-compact-window');
  await until(() => run.host.calls.some((c) => c.event === 'browserWindowSetSkipTaskbar'));
  run.host.emitEvent('blur');
  await until(() => run.host.calls.some((c) => c.event === 'browserWindowHide'));
  run.host.emitEvent('activate');
  await until(() => run.host.calls.some((c) => c.event === 'browserWindowShow'));
  run.host.emitEvent('focus');
  await until(() => fs.readdirSync(path.join(run.home, '.renviren', 'logs')).some((f) => fs.readFileSync(path.join(run.home, '.renviren', 'logs', f), 'utf8').includes('BrowserWindowFocus')));
});
