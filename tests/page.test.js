// The game page, loaded as GameForm loads it, with a chrome.webview stand-in.
const { test } = require('node:test');
const assert = require('node:assert');
const { JSDOM } = require('jsdom');
const html = require('fs').readFileSync(__dirname + '/../src/index.html', 'utf8');

function load(saved = { lang: 'en' }, webview = true) {
  const posted = [];
  const dom = new JSDOM(html, { runScripts: 'dangerously', beforeParse(w) {
    w.saved = saved;
    w.deviceId = '0123abcd';
    if (webview) w.chrome = { webview: Object.assign(new w.EventTarget(), { postMessage: m => posted.push(m) }) };
  } });
  const w = dom.window;
  test.after(() => w.close());
  const key = (...keys) => keys.forEach(k => w.chrome.webview.dispatchEvent(new w.MessageEvent('message', { data: k })));
  return { w, posted, key, last: () => posted[posted.length - 1], status: () => w.document.getElementById('status').textContent };
}

test('a click sows a pit and passes the turn, in a plain browser too', () => {
  const { w, status } = load(undefined, false);
  w.document.querySelector('#board button').click();
  assert.deepStrictEqual([...w.board], [0, 5, 5, 5, 5, 4, 0, 4, 4, 4, 4, 4, 4, 0]);
  assert.strictEqual(status(), 'You sow pit 1. Computer’s turn.');
  assert.strictEqual(w.document.getElementById('foot').textContent, '0123abcd');
});

test('the last seed in the store gives another turn', () => {
  const { w, key, last } = load();
  key('Right', 'Right', 'Return');
  assert.strictEqual(last(), 'say\tYou sow pit 3. Another turn.');
  assert.strictEqual(w.board[6], 1);
  assert.strictEqual(w.turn, 0);
});

test('the last seed in an empty pit of the mover’s own row captures the opposite pit, not in the other row', () => {
  const { w, key, last } = load();
  w.board = [1, 0, 0, 0, 0, 2, 0, 3, 0, 0, 0, 5, 0, 0];
  key('Return');
  assert.strictEqual(last(), 'say\tYou sow pit 1. Captured 6 seeds. Computer’s turn.');
  assert.deepStrictEqual([...w.board], [0, 0, 0, 0, 0, 2, 6, 3, 0, 0, 0, 0, 0, 0]);
  const other = load();
  other.w.board = [0, 0, 0, 0, 3, 1, 0, 0, 2, 0, 0, 0, 0, 0];
  other.w.document.querySelectorAll('#board button')[4].click();
  assert.strictEqual(other.last(), 'say\tYou sow pit 5. Computer’s turn.');
});

test('an empty side ends the game, the seeds left go to their store, and the result is said', () => {
  const { w, last } = load();
  w.board = [0, 0, 0, 0, 0, 1, 3, 2, 0, 0, 0, 0, 0, 5];
  w.document.querySelectorAll('#board button')[5].click();
  assert.strictEqual(last(), 'say\tYou sow pit 6. The computer wins, 7 to 4.');
  assert.deepStrictEqual([...w.board], [0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 7]);
});

test('the computer replies with the move that adds most to its store', async () => {
  const { w, key, last } = load();
  w.board = [1, 3, 2, 0, 0, 0, 0, 0, 1, 0, 1, 0, 1, 0];
  key('Return');
  for (let i = 0; i < 100 && w.turn; i++) await new Promise(r => setTimeout(r, 20));
  assert.strictEqual(last(), 'say\tThe computer sows pit 3. Captured 5 seeds. Your turn.');
  assert.deepStrictEqual([...w.board], [0, 0, 2, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, 5]);
});

test('keys speak the pits and stores, and an empty pit is said with no move made', () => {
  const { w, key, posted } = load();
  w.board = [0, 4, 4, 4, 4, 4, 0, 4, 4, 4, 4, 4, 4, 0];
  key('Return', 'Right', 'Up', 'Down');
  assert.deepStrictEqual(posted.slice(-4), ['say!\tPit 1 is empty.', 'say!\tPit 2: 4 seeds.',
    'say!\tComputer’s pits: 1: 4, 2: 4, 3: 4, 4: 4, 5: 4, 6: 4.', 'say!\tYour store: 0. Computer’s store: 0.']);
  assert.strictEqual(w.turn, 0);
});

test('L switches and saves the language, which starts from the saved one', () => {
  const { w, key, posted } = load({ lang: 'uk' });
  assert.strictEqual(w.document.getElementById('new').textContent, 'Нова гра');
  key('L', 'L');
  assert.deepStrictEqual(posted.slice(-4), ['set\tlang\ten', 'say!\tEnglish', 'set\tlang\ttr', 'say!\tTürkçe']);
  assert.strictEqual(w.document.getElementById('name').textContent, 'Mangala');
});

test('U asks the window for an update check', () => {
  const { key, last } = load();
  key('U');
  assert.strictEqual(last(), 'update');
});
