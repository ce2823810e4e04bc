// Folder sync: files and folders in the private and public sync folders become models on the API
// stand-in, and the renderer sees their status.
'use strict';
const { test, describe, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { startAll, admin, until } = require('./harness');

// Starts the app with the env given, signs in and saves the sync folders.
async function signedIn(env) {
  const run = await startAll({ env: { FileSync__TetherIntervalInSeconds: '5', ...env } });
  const dir = (n) => fs.mkdirSync(path.join(run.home, n), { recursive: true }) || path.join(run.home, n);
  run.priv = dir('private'); run.pub = dir('public');
  run.host.send('authentication-login-garrinex', { email: 'ada@example.test', password: 'ada-password' });
  await run.host.waitFor('authentication-login-successful', undefined, 30000);
  run.host.send('settings-save', { PrivateDirectory: run.priv, PublicDirectory: run.pub, DownloadsDirectory: dir('downloads'), BulkUploadDirectory: dir('bulk'), BulkUploadCSV: '' });
  await run.host.waitFor('settings-save-successful', undefined, 30000);
  return run;
}
const write = (file, text) => { fs.mkdirSync(path.dirname(file), { recursive: true }); fs.writeFileSync(file, text); };
const models = (run) => Object.values(run.server.state().models);
const model = (run, name) => until(() => models(run).find((m) => m.name === name && !m.deleted), 60000);
const names = (list) => list.map((f) => f.filename.split('/').pop()).sort();
// Asks for the status until the model with that name is shown as check() wants.
const shown = (run, name, check, since = 0) => until(() => {
  run.host.send('sync-status-retrieve-status');
  return run.host.messages.slice(since).filter((m) => m.channel === 'sync-status-update').map((m) => JSON.parse(m.args[0]))
    .flatMap((s) => s.syncStatuses[0].models).find((m) => m.name === name && check(m));
}, 60000, 1000);
const events = (run, key, value) => run.server.state().events.filter((e) => e[key] === value);

describe('folder sync', () => {
  let run;
  before(async () => { run = await signedIn({}); });
  after(async () => { await run.stop(); });

  test('a new file in the private folder becomes a private model, shown Uploaded with its id', async () => {
    write(path.join(run.priv, 'cube.stl'), 'solid cube\n');
    const m = await model(run, 'cube.stl');
    assert.strictEqual(m.isPublic, false);
    assert.deepStrictEqual(names(m.parts), ['cube.stl']);
    await shown(run, 'cube.stl', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  });

  test('a new file in the public folder becomes a public model', async () => {
    write(path.join(run.pub, 'ball.obj'), 'o ball\n');
    assert.strictEqual((await model(run, 'ball.obj')).isPublic, true);
  });

  test('a folder of several files becomes one model with its parts, attachments and reference files', async () => {
    for (const [f, text] of [['arm.stl', 'uses: notes.txt\n'], ['body.stl', 'solid body\n'], ['photo.png', 'PNG'], ['notes.txt', 'n'], ['spec.pdf', 'PDF']]) {
      write(path.join(run.priv, 'robot', f), text);
    }
    const m = await model(run, 'robot');
    assert.deepStrictEqual([names(m.parts), names(m.attachments), names(m.referenceFiles)],
      [['arm.stl', 'body.stl'], ['photo.png'], ['notes.txt', 'spec.pdf']]);
    await shown(run, 'robot', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  });

  test('a folder under MyCollections becomes a collection model', async () => {
    write(path.join(run.priv, 'MyCollections', 'set1', 'a.stl'), 'solid a\n');
    write(path.join(run.priv, 'MyCollections', 'set1', 'a.png'), 'PNG');
    const m = await model(run, 'set1');
    assert.deepStrictEqual([names(m.parts), names(m.attachments)], [['a.stl'], ['a.png']]);
    await shown(run, 'set1', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  });

  test('a changed file gives a new version of its model; an unchanged one gives nothing', async () => {
    // The time of the last finished sync pass, as the status shows it.
    const lastPass = async () => {
      const since = run.host.messages.length;
      run.host.send('sync-status-retrieve-status');
      const reply = await until(() => run.host.messages.slice(since).find((m) => m.channel === 'sync-status-update'));
      return Date.parse(JSON.parse(reply.args[0]).lastSyncTime);
    };
    const passAfter = (time) => until(async () => (await lastPass()) > time, 60000, 1000);
    const before = await model(run, 'robot');
    const start = await lastPass();
    write(path.join(run.priv, 'robot', 'arm.stl'), 'uses: notes.txt\nchanged\n');
    await until(() => models(run).find((m) => m.id === before.id).history.length === 2, 60000);
    await passAfter(start);
    const after = models(run).find((m) => m.id === before.id);
    assert.deepStrictEqual(names(after.parts), ['arm.stl', 'body.stl']);
    assert.notStrictEqual(after.parts.find((p) => p.name === 'arm.stl').filename, before.parts.find((p) => p.name === 'arm.stl').filename);
    assert.strictEqual(models(run).filter((m) => m.name === 'robot').length, 1);

    const pass = await lastPass();
    fs.utimesSync(path.join(run.priv, 'robot', 'photo.png'), new Date(), new Date());
    await passAfter(pass);
    assert.deepStrictEqual(models(run).find((m) => m.id === before.id), after);
  });

  test('a file that is not a model shows NotSupported and is not uploaded', async () => {
    write(path.join(run.priv, 'readme.txt'), 'just text');
    await shown(run, 'readme.txt', (s) => s.status === 'NotSupported' && s.modelId === null);
    assert.ok(!models(run).some((m) => m.name === 'readme.txt'));
  });

  test('sync-status-retrieve-status answers sync-status-update and synced-model-count', async () => {
    const since = run.host.messages.length;
    run.host.send('sync-status-retrieve-status');
    const reply = (channel) => run.host.messages.slice(since).find((m) => m.channel === channel)?.args[0];
    const [status, count] = await until(() => reply('synced-model-count') && [reply('sync-status-update'), reply('synced-model-count')]);
    const shownModels = JSON.parse(status).syncStatuses[0].models;
    assert.ok(shownModels.some((s) => s.name === 'ball.obj' && s.status === 'Uploaded'));
    assert.deepStrictEqual(JSON.parse(count), { filesSyncing: 0, modelsSynced: shownModels.filter((s) => s.status !== 'NotSupported').length, bulkFilesSyncing: 0, bulkModelsSynced: 0 });
  });

  test('nothing uploads while paused; unpausing lets the queue go on', async () => {
    run.host.send('pause-button-pressed');
    await run.host.waitFor('pause-successful', () => true, 15000);
    write(path.join(run.priv, 'later', 'later.stl'), 'solid later\n');
    write(path.join(run.priv, 'later', 'later.png'), 'PNG');
    await shown(run, 'later', (s) => s.status === 'Paused');
    const beats = () => events(run, 'event_name', 'renviren - heartbeat').length;
    const n = beats();
    await until(() => beats() >= n + 3, 60000); // three sync ticks
    assert.ok(!models(run).some((m) => m.name === 'later'));
    run.host.send('unpause-button-pressed');
    await run.host.waitFor('unpause-successful', () => true, 15000);
    const m = await model(run, 'later');
    await shown(run, 'later', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  });

  test('a window focus after models were deleted on the server marks them Deleted', async () => {
    for (const name of ['later', 'robot']) await admin(run.url, `delete-model/${(await model(run, name)).id}`, {});
    const since = run.host.messages.length;
    run.host.emitEvent('focus');
    await shown(run, 'later', (s) => s.status === 'Deleted', since);
    await shown(run, 'robot', (s) => s.status === 'Deleted', since);
  });

  test('reupload-button-pressed uploads the model again, shown Queued then Uploaded', async () => {
    const old = models(run).find((m) => m.name === 'robot');
    const since = run.host.messages.length;
    run.host.send('reupload-button-pressed', { modelId: old.id, name: 'robot', path: path.join(run.priv, 'robot'), folder: path.join(run.priv, 'robot') });
    await shown(run, 'robot', (s) => s.status === 'Queued', since);
    const m = await model(run, 'robot');
    assert.notStrictEqual(m.id, old.id);
    assert.deepStrictEqual(names(m.parts), ['arm.stl', 'body.stl']);
    await shown(run, 'robot', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  });

  test('heartbeat, tether and analytics events reach the events address', async () => {
    const tether = events(run, 'event_name', 'Page Loaded - MyGarrinex')[0];
    assert.deepStrictEqual(tether.properties, { hasclient: true, bulkclient: false });
    assert.ok(events(run, 'event_name', 'renviren - heartbeat').length > 1);
    assert.ok(events(run, 'event_type', 'Sync Client Model Initial Upload Starting').length >= 5);
    const version = events(run, 'event_type', 'Sync Client Version Starting').find((e) => e.event_properties.ModelName === 'robot');
    assert.deepStrictEqual([version.event_properties.GeoFileCount, version.event_properties.AttachmentFileCount, version.event_properties.ReferenceFileCount], [2, 1, 2]);
  });
});

test('with AssetGenerationGrouping and V2VersioningEndpoint set, a folder is created through an asset group and versioned through v2', async () => {
  const run = await signedIn({ FeatureFlag__AssetGenerationGrouping: 'true', FeatureFlag__V2VersioningEndpoint: 'true' });
  try {
    write(path.join(run.priv, 'robot', 'arm.stl'), 'uses: paint.txt\n');
    write(path.join(run.priv, 'robot', 'body.stl'), 'solid body\n');
    write(path.join(run.priv, 'robot', 'paint.txt'), 'red');
    const m = await model(run, 'robot');
    assert.deepStrictEqual([names(m.parts), names(m.referenceFiles)], [['arm.stl', 'body.stl'], ['paint.txt']]);
    const group = run.server.state().assetGroups[m.assetGroupId];
    assert.ok(group.polls >= 2);
    const base = (f) => f.split('/').pop();
    assert.deepStrictEqual(Object.fromEntries(group.assets.map((a) => [a.modelFiles.map(base).join(), a.supportingFiles.map(base)])),
      { 'arm.stl': ['paint.txt'], 'body.stl': [] });
    write(path.join(run.priv, 'robot', 'body.stl'), 'solid body changed\n');
    const v = await until(() => models(run).find((x) => x.id === m.id).history[1], 60000);
    assert.strictEqual(v.message, 'New version (v2)');
    await shown(run, 'robot', (s) => s.status === 'Uploaded' && s.modelId === m.id);
  } finally {
    await run.stop();
  }
});
