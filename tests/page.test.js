// Doma-Smetki.html in jsdom: on its own, and with the window adapter over a stand-in chrome.webview.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const src = path.join(__dirname, '../002_AlreNor/src');
const html = fs.readFileSync(path.join(src, 'Doma-Smetki.html'), 'utf8');
const adapter = fs.readFileSync(path.join(src, 'DomaWindowsAdapter.js'), 'utf8');
let origin = 0;

// A fresh page (its own origin, so its own storage); with window = true, the adapter runs first
// over a chrome.webview that records what the page posts and can reply.
function page(withWindow) {
  const sent = [];
  let listener;
  const dom = new JSDOM(html, {
    url: 'https://page' + ++origin + '.example/Doma-Smetki.html', runScripts: 'dangerously',
    beforeParse(window) {
      if (!withWindow) return;
      window.chrome = { webview: { postMessage: m => sent.push(m), addEventListener: (type, f) => { listener = f; } } };
      window.eval(adapter);
    }
  });
  const doc = dom.window.document;
  const add = (t, due, days) => {
    doc.getElementById('title').value = t; doc.getElementById('due').value = due; doc.getElementById('days').value = days;
    doc.getElementById('add').click();
  };
  const reply = m => listener({ data: m });
  const synced = () => JSON.parse(sent.filter(m => m.startsWith('sync:')).pop().slice(5));
  return { dom, doc, sent, add, reply, synced };
}

test('in the window: added bills are synced with the keys the reminder reads, and a paid one is removed', () => {
  const p = page(true);
  assert.deepStrictEqual(p.synced(), { items: [] });
  p.add('Струја', '2027-01-20', '3');
  p.add('Вода', '2027-01-05', '40');
  assert.deepStrictEqual(p.synced(), { items: [{ due: '2027-01-05', days: 30, t: 'Вода' }, { due: '2027-01-20', days: 3, t: 'Струја' }] });
  assert.strictEqual(p.doc.querySelectorAll('#list li').length, 2);
  p.doc.querySelector('#list li button').click();
  assert.deepStrictEqual(p.synced(), { items: [{ due: '2027-01-20', days: 3, t: 'Струја' }] });
});

test('an empty title or a missing date adds nothing and says why', () => {
  const p = page(true);
  const before = p.sent.length;
  p.add('   ', '2027-01-20', '3');
  assert.match(p.doc.getElementById('message').textContent, /назив/);
  p.add('Струја', '', '3');
  assert.match(p.doc.getElementById('message').textContent, /рок/);
  assert.strictEqual(p.sent.length, before);
  assert.strictEqual(p.doc.querySelectorAll('#list li').length, 0);
});

test('on its own: a saved JSON copy loads back into a fresh page, and a foreign file is refused', async () => {
  const old = page(false);
  assert.strictEqual(old.doc.getElementById('window').style.display, '');
  old.add('Телефон', '2027-02-01', '5');
  let href;
  old.doc.addEventListener('click', e => { if (e.target.download) { href = e.target.href; e.preventDefault(); } });
  old.doc.getElementById('save').click();
  const json = decodeURIComponent(href.slice(href.indexOf(',') + 1));

  const fresh = page(false);
  const load = text => new Promise(resolve => {
    const input = fresh.doc.getElementById('load');
    Object.defineProperty(input, 'files', { value: [new fresh.dom.window.File([text], 'kopija.json')], configurable: true });
    input.dispatchEvent(new fresh.dom.window.Event('change'));
    setTimeout(resolve, 50);
  });
  await load('{"nesto":1}');
  assert.match(fresh.doc.getElementById('message').textContent, /не е JSON копија/);
  await load(json);
  assert.deepStrictEqual(JSON.parse(fresh.dom.window.localStorage.getItem('doma-smetki')), { items: [{ due: '2027-02-01', days: 5, t: 'Телефон' }] });
  assert.match(fresh.doc.getElementById('list').textContent, /Телефон — 2027-02-01/);
});

test('the reminder checkbox asks the window, sends the change and shows the reply', () => {
  const p = page(true);
  const box = p.doc.getElementById('autostart');
  assert.ok(p.sent.includes('autostart?'));
  p.reply('autostart:off');
  assert.strictEqual(box.checked, false);
  box.click();
  assert.strictEqual(p.sent[p.sent.length - 1], 'autostart:on');
  p.reply('autostart:off');
  assert.strictEqual(box.checked, false);
  p.doc.getElementById('legacy').click();
  assert.strictEqual(p.sent[p.sent.length - 1], 'legacy');
});
