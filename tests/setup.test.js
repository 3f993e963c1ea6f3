// Setup.exe under Mono: /verify, the engine's self-test, the install window and the uninstaller.
const { test } = require('node:test');
const assert = require('node:assert');
const { spawnSync } = require('node:child_process');
const fs = require('node:fs');
const path = require('node:path');
const { setupExe, newHome, root, mono, csharp, runValue, until, pressReturn, exited } = require('./helpers');

test('/verify accepts the built installer and refuses one whose payload was changed', async () => {
  const home = newHome();
  assert.strictEqual(await exited(mono(home, [setupExe, '/verify'])), 0);
  const bytes = fs.readFileSync(setupExe), at = bytes.indexOf(Buffer.from('<title>Дома'));
  assert.ok(at > 0);
  bytes[at + 1] = 'T'.charCodeAt(0);
  const broken = path.join(home, 'Setup.exe');
  fs.writeFileSync(broken, bytes);
  const verify = mono(home, [broken, '/verify']);
  await pressReturn('Дома — инсталација');
  assert.strictEqual(await exited(verify), 1);
});

test('InstallerEngine.SelfTest passes in a new temp folder', () => {
  const home = newHome();
  const result = csharp(home, 'print(AlreNor.InstallerEngine.SelfTest(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selftest-" + System.Guid.NewGuid().ToString("N"))));');
  assert.match(result, /^PASS: /);
});

test('the install window installs with its default ticks, and the uninstaller removes the program but keeps Data, Backup and the user\'s files', async () => {
  const home = newHome(), app = path.join(root(home), 'App'), exe = path.join(app, 'Doma.exe');
  const menuLink = path.join(home, 'AlreNor', 'Дома - домашни сметки.lnk'), desktopLink = path.join(home, 'Desktop', 'Doma - Domasni smetki.lnk');
  const setup = mono(home, [setupExe]);
  await pressReturn('Дома — инсталација 0.5.0');
  await pressReturn('Дома');
  assert.strictEqual(await exited(setup), 0);
  // The ticked "open after install" started the installed Doma.exe.
  const doma = await until('the started Doma.exe', () => spawnSync('pgrep', ['-f', exe], { encoding: 'utf8' }).stdout.trim());
  process.kill(+doma.split('\n')[0]);

  const targets = csharp(home, `print(AlreNor.Shortcuts.ReadTarget(${JSON.stringify(menuLink)}) + "|" + AlreNor.Shortcuts.ReadTarget(${JSON.stringify(desktopLink)}));`);
  assert.strictEqual(targets, exe + '|' + exe);
  assert.strictEqual(runValue(home), `"${exe}" --check`);
  assert.strictEqual(fs.readFileSync(path.join(root(home), 'Data/autostart-set.txt'), 'utf8'), '1');
  assert.strictEqual(csharp(home, 'print(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AlreNor").GetValue("UninstallString"));'), `"${path.join(app, 'Uninstall.exe')}" /uninstall`);

  // Reinstalling with the reminder unticked clears the Run value and records "0".
  csharp(home, 'AlreNor.InstallerEngine.Install(false, false);');
  assert.strictEqual(runValue(home), '');
  assert.strictEqual(fs.readFileSync(path.join(root(home), 'Data/autostart-set.txt'), 'utf8'), '0');

  csharp(home, 'AlreNor.LocalPaths.SetAutostart(' + JSON.stringify(exe) + ');');
  fs.writeFileSync(path.join(app, 'mine.txt'), 'mine');
  fs.mkdirSync(path.join(root(home), 'Backup'));
  fs.writeFileSync(path.join(root(home), 'Backup/legacy.html'), 'old');
  const uninstall = mono(home, [path.join(app, 'Uninstall.exe'), '/uninstall']);
  await pressReturn('Дома — отстранување');
  await pressReturn('Дома');
  assert.strictEqual(await exited(uninstall), 0);
  // The cleanup program removes Uninstall.exe once the uninstaller has ended.
  await until('the cleanup program', () => !fs.existsSync(path.join(app, 'Uninstall.exe')));
  assert.deepStrictEqual(fs.readdirSync(app), ['mine.txt']);
  assert.ok(!fs.existsSync(menuLink) && !fs.existsSync(desktopLink) && !fs.existsSync(path.join(home, 'AlreNor')));
  assert.strictEqual(runValue(home), '');
  assert.strictEqual(csharp(home, 'print(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AlreNor") == null);'), 'True');
  assert.ok(fs.existsSync(path.join(root(home), 'Data/launch-target.txt')) && fs.existsSync(path.join(root(home), 'Backup/legacy.html')));
});
