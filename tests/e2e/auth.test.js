// The sign-in jobs, through the host stand-in (browser and providers) and the API stand-in.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const path = require('path');
const { startAll, admin, until } = require('./harness');

let run;
before(async () => { run = await startAll(); });
after(async () => { await run.stop(); });

// Sends renderer IPC and answers the first later message on one of the reply channels.
const ask = async (channel, payload, replies, ms = 60000) => {
  const from = run.host.messages.length;
  run.host.send(channel, payload);
  const m = await until(() => run.host.messages.slice(from).find((x) => replies.includes(x.channel)), ms);
  return { channel: m.channel, args: m.args, get user() { return JSON.parse(m.args[0]); } };
};
const stored = async () => (await ask('load-logged-in-user-request', undefined, ['load-logged-in-user-response'])).user;
const ada = { email: 'ada@example.test', password: 'ada-password' };
const ben = { email: 'ben@example.test', password: 'ben-password' };
const code = (email, not) => until(async () => { const r = await admin(run.url, `2fa-code/${email}`); return r.code !== not && r.code; });

test('first sign-in on a first run creates the private folder on the desktop and stores it in the settings', async () => {
  assert.strictEqual((await ask('authentication-login-garrinex', ada, ['authentication-login-successful', 'authentication-login-failed'])).channel, 'authentication-login-successful');
  const privateFolder = path.join(run.home, 'Desktop', 'Garrinex', 'Private');
  assert.ok(fs.statSync(privateFolder).isDirectory());
  const settings = (await ask('load-user-settings-request', undefined, ['load-user-settings-response'])).user;
  assert.strictEqual(settings.privateDirectory, privateFolder);
});

test('password sign-in: a right password signs in and stores the user, a wrong one fails', async () => {
  const ok = await ask('authentication-login-garrinex', ada, ['authentication-login-successful', 'authentication-login-failed']);
  assert.strictEqual(ok.channel, 'authentication-login-successful');
  assert.deepStrictEqual([ok.user.username, ok.user.email, ok.user.fullName], ['ada', 'ada@example.test', 'Ada Tester']);
  assert.strictEqual((await stored()).ApiToken, ok.user.ApiToken);
  const bad = await ask('authentication-login-garrinex', { ...ada, password: 'wrong' }, ['authentication-login-successful', 'authentication-login-failed']);
  assert.strictEqual(bad.channel, 'authentication-login-failed');
});

test('two-factor sign-in: waits for the code, a resend issues a new one, a wrong code fails, the right one signs in', async () => {
  const wait = await ask('authentication-login-garrinex', ben, ['authentication-wait-for-2FA-code', 'authentication-login-successful', 'authentication-login-failed']);
  assert.strictEqual(wait.channel, 'authentication-wait-for-2FA-code');
  assert.deepStrictEqual(wait.user, { needsOtpToken: true, ...ben });
  const first = await code(ben.email);
  run.host.send('resend-2fa-code', { email: ben.email });
  const second = await code(ben.email, first);
  const replies = ['authentication-2fa-successful', 'authentication-2fa-failed'];
  const wrong = String((Number(second) + 1) % 1e6).padStart(6, '0');
  assert.strictEqual((await ask('authentication-2fa-code-submit', { ...ben, otpToken: wrong }, replies)).channel, 'authentication-2fa-failed');
  const ok = await ask('authentication-2fa-code-submit', { ...ben, otpToken: second }, replies);
  assert.strictEqual(ok.channel, 'authentication-2fa-successful');
  assert.strictEqual((await stored()).username, 'ben');
});

test('sign-up: the new account can sign in; a taken name is refused with the server message', async () => {
  const cy = { email: 'cy@example.test', password: 'cy-password', username: 'cy', twoFactorEnabled: false, emailOptIn: true };
  const up = await ask('create-new-user', cy, ['signup-successful', 'create-new-user-failed']);
  assert.deepStrictEqual([up.channel, up.args], ['signup-successful', ['cy', cy.email, cy.password]]);
  const signIn = await ask('authentication-login-garrinex-after-create-new-user', { email: cy.email, password: cy.password },
    ['authentication-login-successful-after-create-new-user', 'authentication-login-garrinex-after-create-new-user-failed']);
  assert.strictEqual(signIn.channel, 'authentication-login-successful-after-create-new-user');
  assert.strictEqual((await stored()).email, cy.email);
  const taken = await ask('create-new-user', { ...cy, email: 'other@example.test', username: 'ada' }, ['signup-successful', 'create-new-user-failed']);
  assert.deepStrictEqual([taken.channel, taken.args], ['create-new-user-failed', ['That e-mail or username is already taken.']]);
});

test('log off removes the stored user', async () => {
  assert.strictEqual((await ask('authentication-logoff', undefined, ['authentication-logoff-successful', 'authentication-logoff-failed'])).channel, 'authentication-logoff-successful');
  assert.strictEqual(await stored(), null);
});

test('sign-in through the browser: the site grants access to the seed account', async () => {
  const r = await ask('authentication-from-garrinex-in-browser', undefined, ['authentication-from-garrinex-successful', 'authentication-from-garrinex-in-browser-failed']);
  assert.strictEqual(r.channel, 'authentication-from-garrinex-successful');
  assert.strictEqual(r.user.username, 'ada');
  assert.deepStrictEqual([(await stored()).email, (await stored()).fullName], ['ada@example.test', 'Ada Tester']);
});

const sso = ['authentication-login-sso-successful', 'authentication-login-sso-failed'];
for (const channel of ['authentication-login-google', 'authentication-login-apple', 'authentication-login-get-facebook-url']) {
  test(`${channel} signs in through the provider stand-in`, async () => {
    await ask('authentication-logoff', undefined, ['authentication-logoff-successful']);
    const r = await ask(channel, undefined, sso);
    assert.strictEqual(r.channel, 'authentication-login-sso-successful');
    const user = await stored();
    assert.deepStrictEqual([user.username, user.fullName, user.ApiToken], ['ada', 'Ada Tester', r.user.ApiToken]);
  });
}

test('a Google redirect carrying another state is refused', async () => {
  await ask('authentication-logoff', undefined, ['authentication-logoff-successful']);
  run.host.providerState = 'state-of-another-request';
  try {
    assert.strictEqual((await ask('authentication-login-google', undefined, sso)).channel, 'authentication-login-sso-failed');
  } finally { run.host.providerState = null; }
  assert.strictEqual(await stored(), null);
});
