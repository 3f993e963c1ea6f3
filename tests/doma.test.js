// Doma.exe under Mono with the WebView2 stand-in: the page's side is typed on standard input and
// the window's replies come back on standard output.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { domaExe, newHome, root, mono, runValue, until, pressReturn, exited } = require('./helpers');

function start(home, args = []) {
  const child = mono(home, [domaExe, ...args]);
  const out = [];
  let rest = '';
  child.stdout.setEncoding('utf8');
  child.stdout.on('data', d => { const lines = (rest + d).split('\n'); rest = lines.pop(); out.push(...lines); });
  return { child, out, send: line => child.stdin.write(line + '\n') };
}

test('the first start registers the logon check and opens the page', async () => {
  const home = newHome(), doma = start(home);
  try {
    doma.send('autostart?');
    await until('the reply to autostart?', () => doma.out.includes('autostart:on'));
    assert.strictEqual(fs.readFileSync(path.join(root(home), 'Data/autostart-set.txt'), 'utf8'), '1');
    assert.strictEqual(runValue(home), `"${domaExe}" --check`);
  } finally { doma.child.kill(); }
});

test('page messages save the snapshot and switch the Run value', async () => {
  const home = newHome(), doma = start(home), snapshot = path.join(root(home), 'Data/reminders.json');
  try {
    const text = '{"items":[{"due":"2027-01-05","days":3,"t":"Струја"}]}';
    doma.send('sync:' + text);
    await until('reminders.json', () => fs.existsSync(snapshot));
    assert.strictEqual(fs.readFileSync(snapshot, 'utf8'), text);
    doma.send('sync:' + 'x'.repeat(2000000));
    doma.send('autostart:off');
    doma.send('autostart?');
    await until('two replies', () => doma.out.length >= 2);
    assert.deepStrictEqual(doma.out, ['autostart:off', 'autostart:off']);
    assert.strictEqual(runValue(home), '');
    assert.strictEqual(fs.readFileSync(snapshot, 'utf8'), text);
    doma.send('autostart:on');
    await until('the reply to autostart:on', () => doma.out[2] === 'autostart:on');
    assert.strictEqual(runValue(home), `"${domaExe}" --check`);
  } finally { doma.child.kill(); }
});

test('"legacy" opens the desktop copy that the installer keeps in Edge', async () => {
  const home = newHome(), legacy = path.join(home, 'Desktop/PELNELIN Domasni Smetki/Doma-Smetki.html');
  fs.mkdirSync(path.dirname(legacy), { recursive: true });
  fs.writeFileSync(legacy, '<html></html>');
  const doma = start(home), log = path.join(home, 'xdg-open.log');
  try {
    doma.send('legacy');
    await until('Edge', () => fs.existsSync(log));
    assert.strictEqual(fs.readFileSync(log, 'utf8'), '--app=file://' + encodeURI(legacy) + '\n');
  } finally { doma.child.kill(); }
});

test('a download from the page goes through the save dialog', async () => {
  const home = newHome(), doma = start(home), saved = path.join(home, 'kopija.json');
  try {
    doma.send('download kopija.json {"items":[]}');
    await pressReturn('Зачувај датотека');
    await until('the saved file', () => fs.existsSync(saved));
    assert.strictEqual(fs.readFileSync(saved, 'utf8'), '{"items":[]}');
  } finally { doma.child.kill(); }
});

test('--check-now shows due and overdue bills only, and fails on a snapshot without items', async () => {
  const home = newHome(), data = path.join(root(home), 'Data'), mark = path.join(data, 'last-reminder.txt');
  const day = n => { const d = new Date(); d.setDate(d.getDate() + n); return d.toLocaleDateString('sv'); };
  const check = items => { fs.writeFileSync(path.join(data, 'reminders.json'), JSON.stringify({ items })); return start(home, ['--check-now']).child; };
  fs.mkdirSync(data, { recursive: true });
  assert.strictEqual(await exited(check([{ due: day(5), days: 3, t: 'Вода' }, { due: 'утре', days: 3, t: 'Лош датум' }])), 0);
  assert.ok(!fs.existsSync(mark));
  const tray = check([{ due: day(5), days: 3, t: 'Вода' }, { due: day(-1), days: 0, t: 'Струја' }]);
  try {
    await until('the reminder marker', () => fs.existsSync(mark));
    assert.strictEqual(fs.readFileSync(mark, 'utf8'), day(0));
  } finally { tray.kill(); }
  fs.writeFileSync(path.join(data, 'reminders.json'), '{"x":[]}');
  assert.strictEqual(await exited(start(home, ['--check-now']).child), 1);
});
