// Starts the built programs under Mono as the README does, each with a temporary HOME, and
// answers their dialogs under Xvfb.
const { after } = require('node:test');
const { spawn, spawnSync, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');

const repo = path.resolve(__dirname, '..');
const setupExe = path.join(repo, '001_AlreNor/bin/Release/net48/Setup.exe');
const domaExe = path.join(repo, '002_AlreNor/bin/Release/net48/Doma.exe');

function newHome() { return fs.mkdtempSync(path.join(os.tmpdir(), 'doma-test-')); }

function env(home) {
  return { ...process.env, HOME: home, MONO_IOMAP: 'all', LANG: 'C.UTF-8',
    LD_LIBRARY_PATH: path.join(repo, 'stubs/ole32'), PATH: path.join(repo, 'stubs') + ':' + process.env.PATH };
}

const root = home => path.join(home, '.local/share/Evritec/Doma');

// Programs run from the HOME folder: Mono has no Start menu folder, so the installer's menu
// shortcut goes to AlreNor/ under the current folder.
const started = [];
after(() => started.forEach(child => child.kill()));
function mono(home, args) {
  const child = spawn('mono', args, { cwd: home, env: env(home), stdio: ['pipe', 'pipe', 'inherit'] });
  started.push(child);
  return child;
}

// Runs C# statements against Setup.exe (the installer's own engine) and returns what they print.
function csharp(home, code) {
  return execFileSync('csharp', ['-r:' + setupExe, '-e', code], { cwd: home, env: env(home), encoding: 'utf8' }).trim();
}

function runValue(home) {
  return csharp(home, 'var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AlreNor.LocalPaths.RunKey); print(k == null ? "" : k.GetValue(AlreNor.LocalPaths.RunName) ?? "");');
}

const sleep = ms => new Promise(r => setTimeout(r, ms));

async function until(what, check, seconds = 30) {
  for (let end = Date.now() + seconds * 1000; Date.now() < end; await sleep(250)) {
    const value = check();
    if (value) return value;
  }
  throw new Error('Timed out waiting for ' + what);
}

// Top-level windows by exact title, from xwininfo (xdotool's name search can't match Cyrillic).
function windows(title) {
  const tree = spawnSync('xwininfo', ['-root', '-children'], { encoding: 'utf8' }).stdout;
  return tree.split('\n').filter(l => l.includes('"' + title + '"')).map(l => String(parseInt(l.trim().split(' ')[0], 16)));
}

// Waits for a window with that title to show, focuses it and presses Return (its default button).
async function pressReturn(title) {
  await until('window ' + title, () => windows(title).some(id => {
    try { execFileSync('xdotool', ['windowfocus', '--sync', id, 'key', 'Return'], { stdio: 'ignore' }); return true; } catch { return false; }
  }));
}

function exited(child) {
  return new Promise(r => child.exitCode !== null ? r(child.exitCode) : child.on('exit', code => r(code)));
}

module.exports = { setupExe, domaExe, newHome, root, mono, csharp, runValue, until, pressReturn, exited };
