// Bulk upload from a CSV catalogue, through the host and API stand-ins: generate and update the
// CSV, upload its rows, resume after a restart, and the errors the code reports.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { spawn } = require('child_process');
const { startAll, until } = require('./harness');

let run, first;
const dirs = {};
before(async () => {
  first = run = await startAll();
  for (const d of ['private', 'public', 'downloads']) fs.mkdirSync(dirs[d] = path.join(run.home, d));
  // The resume check runs once, 10 s after the start, and first disables the upload button: let it
  // pass (with nobody signed in) so it cannot re-queue the rows the tests below upload.
  await run.host.waitFor('bulk-upload-send-disable-upload-button', undefined, 60000);
  run.host.send('authentication-login-garrinex', { email: 'ada@example.test', password: 'ada-password' });
  await run.host.waitFor('authentication-login-successful', undefined, 30000);
});
after(async () => { await run.stop(); if (run !== first) await first.stop(); });

// A new bulk folder holding `files` (relative path -> content), saved in the settings.
async function bulkFolder(name, files) {
  const dir = path.join(run.home, name);
  for (const [rel, content] of Object.entries(files)) {
    fs.mkdirSync(path.dirname(path.join(dir, rel)), { recursive: true });
    fs.writeFileSync(path.join(dir, rel), content);
  }
  run.host.send('settings-save', { PrivateDirectory: dirs.private, PublicDirectory: dirs.public, DownloadsDirectory: dirs.downloads, BulkUploadDirectory: dir, BulkUploadCSV: '' });
  await run.host.waitFor('settings-save-successful', undefined, 30000);
  return dir;
}
const csvPath = (dir, v) => path.join(dir, `GarrinexBulkUpload-v${v}.csv`);
// The CSVs here hold no commas or quotes, so a plain split reads them.
function readCsv(file) {
  const [header, ...lines] = fs.readFileSync(file, 'utf8').trim().split(/\r?\n/).map((l) => l.split(','));
  return { header, rows: lines.map((l) => Object.fromEntries(header.map((h, i) => [h, l[i]]))) };
}
function fillCsv(file, values) { // values: RelativeFilePath -> {ModelName, Description, ...}
  const { header, rows } = readCsv(file);
  const out = rows.map((r) => header.map((h) => (values[r.RelativeFilePath] || {})[h] ?? r[h]).join(','));
  fs.writeFileSync(file, [header.join(','), ...out].join('\n') + '\n');
}
async function generate(channel = 'bulk-upload-press-generate-csv') {
  run.host.send(channel);
  const [csv] = await run.host.waitFor('bulk-upload-send-newest-csv', undefined, 30000);
  await run.host.waitFor('bulk-upload-update-log-message', (a) => / done\.$/.test(a[0]), 30000);
  return csv;
}
const since = (mark) => run.host.messages.slice(mark);
const texts = (mark, channel) => since(mark).filter((m) => m.channel === channel).map((m) => m.args[0]);
const model = (name) => Object.values(run.server.state().models).find((m) => m.name === name);
const logged = (text) => fs.readdirSync(path.join(run.home, '.renviren', 'logs'))
  .map((f) => fs.readFileSync(path.join(run.home, '.renviren', 'logs', f), 'utf8').split(text).length - 1).reduce((a, b) => a + b, 0);

test('generate a CSV, then update it from the folder keeping what the user filled in', async () => {
  const dir = await bulkFolder('bulk-generate', { 'cube.stl': 'solid cube\n', 'Car/body.stl': 'solid body\n', 'gone.stl': 'solid gone\n' });
  const mark = run.host.messages.length;
  assert.strictEqual(await generate(), `${path.sep}GarrinexBulkUpload-v1.csv`);
  assert.deepStrictEqual(texts(mark, 'bulk-upload-update-log-message'), ['Generating CSV...', 'Generating CSV done.']);
  const v1 = readCsv(csvPath(dir, 1));
  assert.deepStrictEqual(v1.header, ['RelativeFilePath', 'FilePath0', 'FilePath1', 'ModelName', 'Description', 'Tags', 'Category', 'SecondaryCategory', '', 'Category Options']);
  assert.deepStrictEqual(v1.rows.filter((r) => r.RelativeFilePath).map((r) => [r.RelativeFilePath, r.ModelName]),
    [['Car', 'Car'], ['Car/body.stl', ''], ['cube.stl', 'cube.stl'], ['gone.stl', 'gone.stl']]);
  assert.strictEqual(v1.rows.length, 103);
  assert.ok(v1.rows.some((r) => r['Category Options'] === 'Art/Other'));

  fillCsv(csvPath(dir, 1), { 'cube.stl': { ModelName: 'Cube One', Description: 'Kept', Tags: 'red:small', Category: 'Art/All' } });
  fs.unlinkSync(path.join(dir, 'gone.stl'));
  fs.writeFileSync(path.join(dir, 'new.stl'), 'solid new\n');
  const mark2 = run.host.messages.length;
  assert.strictEqual(await generate('bulk-upload-press-update-from-directory'), `${path.sep}GarrinexBulkUpload-v2.csv`);
  assert.deepStrictEqual(texts(mark2, 'bulk-upload-update-log-message'), ['Generating CSV...', 'Update CSV from directory done.']);
  const v2 = readCsv(csvPath(dir, 2)).rows.filter((r) => r.RelativeFilePath.endsWith('.stl'));
  assert.deepStrictEqual(v2.map((r) => [r.RelativeFilePath, r.ModelName, r.Description, r.Tags, r.Category]),
    [['Car/body.stl', '', '', '', ''], ['cube.stl', 'Cube One', 'Kept', 'red:small', 'Art/All'], ['new.stl', 'new.stl', '', '', '']]);
});

test('bulk upload: without a CSV the log says so; with one each named row becomes a model with its CSV details', async () => {
  const dir = await bulkFolder('bulk-upload', { 'cube.stl': 'solid cube\n', 'Car/body.stl': 'solid body\n', 'Car/wheel.stl': 'solid wheel\n' });
  let mark = run.host.messages.length;
  run.host.send('bulk-upload-press-bulk-upload');
  await run.host.waitFor('bulk-upload-update-log-message', (a) => a[0] === 'No CSV found. Please generate a CSV first.', 30000);
  await until(() => since(mark).some((m) => m.channel === 'bulk-upload-send-enable-upload-button'));

  await generate();
  fillCsv(csvPath(dir, 1), {
    'cube.stl': { ModelName: 'Bulk Cube', Description: 'A cube', Tags: 'red:small', Category: 'art/other', SecondaryCategory: 'seasonal/easter' },
    Car: { ModelName: 'Bulk Car', Description: 'A car', Tags: 'car', Category: 'Not/A Category', SecondaryCategory: 'Art/All' },
  });
  mark = run.host.messages.length;
  run.host.send('bulk-upload-press-bulk-upload');
  const [cube, car] = await until(() => model('Bulk Cube') && model('Bulk Car') && [model('Bulk Cube'), model('Bulk Car')], 90000);
  assert.deepStrictEqual([cube.description, cube.tags, cube.category, cube.secondaryCategory], ['A cube', ['red', 'small'], 'Art/Other', 'Seasonal/Easter']);
  assert.deepStrictEqual([car.description, car.tags, car.category, car.secondaryCategory, car.parts.length], ['A car', ['car'], '', '', 2]);
  // The button is disabled before the upload and enabled again after it.
  const order = () => since(mark).map((m) => m.channel === 'bulk-upload-update-log-message' ? m.args[0] : m.channel.replace('bulk-upload-send-', ''));
  await until(() => order().lastIndexOf('enable-upload-button') > order().findLastIndex((t) => /^Uploading 2 models: /.test(t)));
  assert.ok(order().indexOf('disable-upload-button') < order().indexOf('Beginning bulk upload...'));
  assert.deepStrictEqual(order().filter((t) => /^Uploading/.test(t)).sort(), ['Uploading 2 models: Bulk Car...', 'Uploading 2 models: Bulk Cube...']);
});

test('resume: rows queued but not uploaded when the app stopped are uploaded after the next start', async () => {
  await bulkFolder('bulk-resume', { 'resume-a.stl': 'solid a\n', 'resume-b.stl': 'solid b\n' });
  await generate();
  run.host.send('pause-button-pressed');
  await run.host.waitFor('pause-successful', undefined, 30000);
  const ended = logged('Ending bulk upload');
  run.host.send('bulk-upload-press-bulk-upload');
  await until(() => logged('Ending bulk upload') > ended); // the rows are stored and queued
  assert.ok(!model('resume-a.stl') && !model('resume-b.stl'));
  await run.host.stop();
  run = await startAll({ home: run.home, server: run.server });
  await until(() => model('resume-a.stl') && model('resume-b.stl'), 90000);
  assert.deepStrictEqual(model('resume-a.stl').tags, []); // an empty Tags cell gives no tags
});

test('a CSV held by another program, or one that cannot be parsed, answers the code\'s error text', async () => {
  const dir = await bulkFolder('bulk-errors', { 'err.stl': 'solid err\n' });
  await generate();
  // An upload queued while paused keeps its CSV rows when a later press cannot read the CSV.
  run.host.send('pause-button-pressed');
  await run.host.waitFor('pause-successful', undefined, 30000);
  const ended = logged('Ending bulk upload');
  run.host.send('bulk-upload-press-bulk-upload');
  await until(() => logged('Ending bulk upload') > ended);
  // flock holds an exclusive lock on the CSV, as a program keeping it open would on Windows.
  const lock = spawn('flock', ['-F', '-x', csvPath(dir, 1), 'sh', '-c', 'echo locked; exec sleep 120'], { stdio: ['ignore', 'pipe', 'ignore'] });
  try {
    await new Promise((resolve) => lock.stdout.once('data', resolve));
    const locked = 'There was an error accessing the CSV. Please close other programs accessing it.';
    run.host.send('bulk-upload-press-generate-csv');
    assert.deepStrictEqual(await run.host.waitFor('bulk-upload-update-error-message', undefined, 30000), [locked]);
    run.host.send('bulk-upload-press-bulk-upload');
    assert.deepStrictEqual(await run.host.waitFor('bulk-upload-update-error-message', undefined, 30000), [locked]);
  } finally { process.kill(lock.pid, 'SIGKILL'); }
  const mark = run.host.messages.length;
  run.host.send('unpause-button-pressed');
  const uploading = await until(() => texts(mark, 'bulk-upload-update-log-message').filter((t) => /^Uploading/.test(t)).join(), 60000);
  assert.strictEqual(uploading, 'Uploading 1 models: err.stl...');
  await until(() => model('err.stl'), 60000);
  fillCsv(csvPath(dir, 1), { 'err.stl': { Description: 'a "quote" in an unquoted field' } });
  run.host.send('bulk-upload-press-bulk-upload');
  assert.deepStrictEqual(await run.host.waitFor('bulk-upload-update-error-message', undefined, 30000), ['Unexpected error while parsing CSV for bulk uploading.']);
  run.host.send('bulk-upload-press-generate-csv');
  assert.deepStrictEqual(await run.host.waitFor('bulk-upload-update-error-message', undefined, 30000), ['Unexpected error while generating CSV.']);
});
