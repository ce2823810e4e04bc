// Saved-model downloads (first pass 2 min after start) and the one-off clean-up (3 min after start)
// in one run. The clean-up acts on downloads handled between 2024-04-17 and 2024-04-26, so the
// app's clock is set to 2024-04-20 (libfaketime, `apt-get install faketime`); intervals run as written.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { startAll, admin, until, faketime } = require('./harness');

let run, dl, saved;
before(async () => {
  saved = fs.mkdtempSync(path.join(os.tmpdir(), 'e2e-saved-'));
  fs.writeFileSync(path.join(saved, 'bolt.stl'), 'solid bolt');
  fs.writeFileSync(path.join(saved, 'bracket.stl'), 'solid bracket');
  fs.mkdirSync(path.join(saved, 'clamp kit.v2'));
  fs.writeFileSync(path.join(saved, 'clamp kit.v2', 'clamp.stl'), 'solid clamp');
  fs.writeFileSync(path.join(saved, 'clamp kit.v2', 'README.txt'), 'two parts');
  fs.mkdirSync(path.join(saved, 'parts'));
  for (let i = 0; i <= 100; i++) fs.writeFileSync(path.join(saved, 'parts', `p${i}.stl`), `solid p${i}`);
  fs.writeFileSync(path.join(saved, 'washer.stl'), 'solid washer');
  // Model ids are 5000 + request id, in name order: bolt 5001 ... washer 5005.

  run = await startAll({ api: { savedDir: saved }, env: {
    ...faketime, FAKETIME: '@2024-04-20 12:00:00',
    DownloadSavedModels__TimeBetweenRetriesInMilliseconds: '200' } });
  dl = path.join(run.home, 'Downloads');
  fs.mkdirSync(dl);
  fs.writeFileSync(path.join(dl, 'bracket.stl'), 'the user\'s own bracket');
  run.host.send('authentication-login-garrinex', { email: 'ada@example.test', password: 'ada-password' });
  await run.host.waitFor('authentication-login-successful', undefined, 30000);
  run.host.send('settings-save', { DownloadsDirectory: dl });
  await run.host.waitFor('settings-save-successful', undefined, 30000);
  await admin(run.url, 'fail-download/3', {});
});
after(async () => { if (run) await run.stop(); fs.rmSync(saved, { recursive: true, force: true }); });
const events = (type) => run.server.state().events.filter((e) => e.event_type === type).map((e) => e.event_properties.model_id ?? e.event_properties.ModelId);

test('downloads: each saved model once, a file under its name or a zip extracted; a download failing three times is recorded as failed', { timeout: 200000 }, async () => {
  await until(() => run.server.state().downloadsRecorded.length === 4, 170000, 1000);
  assert.deepStrictEqual(run.server.state().downloadsRecorded.map((d) => d.modelId), [5002, 5003, 5004, 5005]);
  assert.deepStrictEqual(fs.readdirSync(dl).sort(), ['bracket (1).stl', 'bracket.stl', 'clamp kit.v2', 'parts', 'washer.stl']);
  assert.strictEqual(fs.readFileSync(path.join(dl, 'bracket (1).stl'), 'utf8'), 'solid bracket');
  assert.deepStrictEqual(fs.readdirSync(path.join(dl, 'clamp kit.v2')).sort(), ['README.txt', 'clamp.stl']);
  assert.strictEqual(fs.readdirSync(path.join(dl, 'parts')).length, 101);
  await until(() => events('Sync Client Model Download Successful').length === 4);
  assert.deepStrictEqual(events('Sync Client Model Download Starting'), [5001, 5002, 5003, 5004, 5005]);
  assert.deepStrictEqual(events('Sync Client Model Download Successful'), [5002, 5003, 5004, 5005]);
  assert.deepStrictEqual(events('Sync Client Model Download Failed'), [5001]);
  assert.strictEqual(run.server.state().events.find((e) => e.event_type === 'Sync Client Model Download Failed').event_properties.failure_reasons.length, 3);
});

test('clean-up: files of downloads no longer saved are deleted, folders left empty removed, folders of more than 100 files skipped', { timeout: 120000 }, async () => {
  for (const id of [5002, 5003, 5004]) await admin(run.url, `unsave/${id}`, {});
  await until(() => !fs.existsSync(path.join(dl, 'clamp kit.v2')), 90000, 1000);
  assert.deepStrictEqual(fs.readdirSync(dl).sort(), ['bracket.stl', 'parts', 'washer.stl']);
  assert.strictEqual(fs.readdirSync(path.join(dl, 'parts')).length, 101, 'more than 100 files: skipped');

  await until(() => events('Sync Client Delete Model Skipped').length);
  assert.deepStrictEqual(events('Sync Client Delete Model Skipped'), [5004]);
});
