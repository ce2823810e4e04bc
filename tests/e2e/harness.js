// Starts the API stand-in and the Electron host stand-in (which starts the built app) for one
// end-to-end test, each in fresh temporary folders, with the app's settings pointed at them.
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');
const api = require('../../stubs/api-server/server.js');
const { start } = require('../../stubs/electron-host/host.js');

// The app's clock for the tests that set FAKETIME: libfaketime, from whichever multiarch library
// folder `apt-get install faketime` put it in on this machine.
const faketime = {
  LD_PRELOAD: fs.readdirSync('/usr/lib').map((dir) => path.join('/usr/lib', dir, 'faketime', 'libfaketime.so.1')).find((file) => fs.existsSync(file)),
  TZ: 'UTC',
};

async function startAll(opts = {}) {
  const home = opts.home || fs.mkdtempSync(path.join(os.tmpdir(), 'e2e-home-'));
  const server = opts.server || await api.start({ port: 0, dataDir: path.join(home, 'api-data'), quiet: true, ...opts.api });
  const url = `http://127.0.0.1:${server.port}`;
  const env = {
    HOME: home,
    Api__UrlBase: `${url}/api/`,
    Api__EventsUrl: `${url}/events`,
    Site__UrlBase: `${url}/site/`,
    SSO__FacebookRedirectUrl: `${url}/site/facebook-redirect`,
    AutoUpdate__Enabled: 'false',
    ...opts.env,
  };
  const host = await start({ quiet: !process.env.E2E_VERBOSE, desktopDir: path.join(home, 'Desktop'), ...opts.host, env });
  const stop = async () => { await host.stop(); if (!opts.server) await server.close(); };
  return { home, server, url, host, env, stop };
}

// Posts to the API stand-in's admin address.
async function admin(url, pathName, body) {
  const res = await fetch(`${url}/_admin/${pathName}`, { method: body === undefined ? 'GET' : 'POST', body: body === undefined ? undefined : JSON.stringify(body), headers: { 'content-type': 'application/json' } });
  return res.json();
}

// Waits until check() returns a truthy value.
async function until(check, timeoutMs = 30000, stepMs = 250) {
  const end = Date.now() + timeoutMs;
  for (;;) {
    const value = await check();
    if (value) return value;
    if (Date.now() > end) throw new Error('condition not met in time');
    await new Promise((r) => setTimeout(r, stepMs));
  }
}

module.exports = { startAll, admin, until, faketime };
