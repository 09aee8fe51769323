const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

// 以 vm 執行橋接腳本，window.chrome.webview 記錄送出的訊息並讓測試送回回應
function loadBridge() {
    const posted = [];
    let onMessage = null;
    const window = {
        chrome: {
            webview: {
                postMessage: (message) => posted.push(message),
                addEventListener: (type, listener) => { if (type === 'message') onMessage = listener; }
            }
        }
    };
    vm.runInNewContext(fs.readFileSync(path.join(__dirname, '..', 'src', 'TizenApiBridge.js'), 'utf8'), { window });
    const lastCall = () => JSON.parse(posted[posted.length - 1]);
    const answer = (response) => onMessage({ data: JSON.stringify({ type: 'tizen_api_response', data: JSON.stringify(response) }) });
    return { tizen: window.tizen, posted, lastCall, answer, onMessage: (data) => onMessage({ data }) };
}

test('posts a call and turns a resolved file into one that opens streams', async () => {
    const bridge = loadBridge();
    let callbackFile = null;
    const resolving = bridge.tizen.filesystem.resolve('/docs/a.txt', (file) => { callbackFile = file; });
    const call = bridge.lastCall();
    assert.strictEqual(call.type, 'tizen_api_call');
    assert.strictEqual(call.data.api, 'tizen.filesystem.resolve');
    assert.deepStrictEqual(call.data.params, ['/docs/a.txt']);
    assert.ok(call.data.callId);

    bridge.onMessage('not json');
    bridge.onMessage(JSON.stringify({ type: 'other', data: {} }));
    bridge.answer({ success: true, callId: call.data.callId, result: { fullPath: '/docs/a.txt', name: 'a.txt', isFile: true } });
    const file = await resolving;
    assert.strictEqual(file.name, 'a.txt');
    assert.strictEqual(callbackFile, file);

    const opening = file.openStream('a');
    const open = bridge.lastCall();
    assert.strictEqual(open.data.api, 'tizen.file.openStream');
    assert.deepStrictEqual(open.data.params, ['/docs/a.txt', 'a']);
    assert.notStrictEqual(open.data.callId, call.data.callId);
    bridge.answer({ success: true, callId: open.data.callId, result: { streamId: 's1' } });
    const stream = await opening;
    stream.writeBytes(new Uint8Array([1, 2]));
    assert.deepStrictEqual(bridge.lastCall().data.params, ['s1', [1, 2]]);
});

test('an answer with an error rejects and calls the error callback', async () => {
    const bridge = loadBridge();
    let callbackError = null;
    const deleting = bridge.tizen.filesystem.deleteFile('/x', null, (error) => { callbackError = error; });
    bridge.answer({ success: false, callId: bridge.lastCall().data.callId, error: 'Path is outside the data folder' });
    await assert.rejects(deleting, (error) => error.message === 'Path is outside the data folder');
    assert.strictEqual(callbackError.message, 'Path is outside the data folder');
});
