// Tizen API 橋接：將頁面的 tizen.* 呼叫送到 C# (TizenApiHandler)，並把回應交回頁面
(function () {
    'use strict';

    var webview = window.chrome.webview;
    var pendingCalls = {};
    var callCounter = 0;

    function noop() {
    }

    // 送出一個 API 呼叫，回傳 Promise；也支援 Tizen 風格的成功／失敗回呼
    function callApi(api, params, convert, onSuccess, onError) {
        var callId = 'tizen_' + Date.now().toString(36) + '_' + (++callCounter);
        var promise = new Promise(function (resolve, reject) {
            pendingCalls[callId] = { resolve: resolve, reject: reject };
            webview.postMessage(JSON.stringify({
                type: 'tizen_api_call',
                data: { api: api, params: params, callId: callId }
            }));
        });
        if (convert) {
            promise = promise.then(convert);
        }
        promise.then(onSuccess || noop, onError || noop);
        return promise;
    }

    webview.addEventListener('message', function (event) {
        var response;
        try {
            var message = typeof event.data === 'string' ? JSON.parse(event.data) : event.data;
            if (!message || message.type !== 'tizen_api_response') {
                return;
            }
            response = typeof message.data === 'string' ? JSON.parse(message.data) : message.data;
        } catch (e) {
            return;
        }
        var pending = response && pendingCalls[response.callId];
        if (!pending) {
            return;
        }
        delete pendingCalls[response.callId];
        if (response.success) {
            pending.resolve(response.result);
        } else {
            pending.reject(new Error(response.error));
        }
    });

    function toStream(info) {
        var streamId = info.streamId;
        return {
            streamId: streamId,
            read: function (count, onSuccess, onError) {
                return callApi('tizen.stream.read', [streamId, count], null, onSuccess, onError);
            },
            write: function (text, onSuccess, onError) {
                return callApi('tizen.stream.write', [streamId, text], null, onSuccess, onError);
            },
            writeBytes: function (bytes, onSuccess, onError) {
                return callApi('tizen.stream.writeBytes', [streamId, Array.from(bytes)], null, onSuccess, onError);
            },
            close: function (onSuccess, onError) {
                return callApi('tizen.stream.close', [streamId], null, onSuccess, onError);
            }
        };
    }

    function toFile(info) {
        var file = Object.assign({}, info);
        file.listFiles = function (onSuccess, onError) {
            return callApi('tizen.directory.listFiles', [file.fullPath], function (list) {
                return list.map(toFile);
            }, onSuccess, onError);
        };
        file.createFile = function (name, onSuccess, onError) {
            return callApi('tizen.directory.createFile', [file.fullPath, name], toFile, onSuccess, onError);
        };
        file.openStream = function (mode, onSuccess, onError) {
            return callApi('tizen.file.openStream', [file.fullPath, mode], toStream, onSuccess, onError);
        };
        return file;
    }

    window.tizen = {
        tvinfo: {
            getDuid: function (onSuccess, onError) {
                return callApi('tizen.tvinfo.getDuid', [], null, onSuccess, onError);
            }
        },
        systeminfo: {
            getPropertyValue: function (property, onSuccess, onError) {
                return callApi('tizen.systeminfo.getPropertyValue', [property], null, onSuccess, onError);
            }
        },
        filesystem: {
            resolve: function (path, onSuccess, onError) {
                return callApi('tizen.filesystem.resolve', [path], toFile, onSuccess, onError);
            },
            createDirectory: function (path, recursive, onSuccess, onError) {
                return callApi('tizen.filesystem.createDirectory', [path, !!recursive], null, onSuccess, onError);
            },
            deleteFile: function (path, onSuccess, onError) {
                return callApi('tizen.filesystem.deleteFile', [path], null, onSuccess, onError);
            },
            deleteDirectory: function (path, onSuccess, onError) {
                return callApi('tizen.filesystem.deleteDirectory', [path], null, onSuccess, onError);
            },
            moveFile: function (sourcePath, destinationDirectory, overwrite, onSuccess, onError) {
                return callApi('tizen.filesystem.moveFile', [sourcePath, destinationDirectory, !!overwrite], null, onSuccess, onError);
            },
            rename: function (path, newName, onSuccess, onError) {
                return callApi('tizen.filesystem.rename', [path, newName], null, onSuccess, onError);
            }
        }
    };
})();
