/*
 * Hosts a WebView2 page served by a local embedded-resource server and relays JSON messages
 * between the page and a TizenApiHandler. The constructor starts InitializeAsync without waiting.
 * That method sets up the browser environment and registers the bridge script, then starts the
 * server, records its base URL and navigates to index.html. Incoming page messages are accepted
 * only once that URL is set, and replies go back as JSON strings. F11 and Escape switch a
 * saved-and-restored full-screen state, and closing stops the server and disposes the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace AlteVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until InitializeAsync creates it, so Closing uses null-conditional calls in case
    /// initialization never got this far.
    /// </summary>
    private EmbeddedResourceServer? _resourceServer;
    private TizenApiHandler? _tizenApiHandler;
    /// <summary>
    /// Assigned only after StartAsync succeeds; until then every incoming web message is rejected.
    /// </summary>
    private string? _baseUrl;

    // 全螢幕相關
    private bool _isFullScreen;
    /// <summary>
    /// Captured by EnterFullScreen and written back by ExitFullScreen; the values only mean
    /// something while _isFullScreen is true.
    /// </summary>
    private WindowState _previousWindowState;
    private WindowStyle _previousWindowStyle;
    private ResizeMode _previousResizeMode;

    // Windows API 用於隱藏工作列
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Combined in EnterFullScreen as 0x2 | 0x1 | 0x4 | 0x20 = 0x27.
    /// </summary>
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_FRAMECHANGED = 0x0020;

    public MainWindow()
    {
        InitializeComponent();
        // InitializeAsync is async void, so the constructor continues as soon as its first await
        // yields.
        InitializeAsync();
        Closing += MainWindow_Closing;

        // 添加鍵盤事件處理
        KeyDown += MainWindow_KeyDown;

        // 確保視窗能接收鍵盤事件
        Focusable = true;
        Focus();
    }

    private void MainWindow_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        // F11 鍵切換全螢幕模式
        if (e.Key == System.Windows.Input.Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
        // Escape 鍵退出全螢幕模式
        else if (e.Key == System.Windows.Input.Key.Escape && _isFullScreen)
        {
            // Escape is consumed only in full screen; otherwise it is left unhandled for other
            // handlers.
            ExitFullScreen();
            e.Handled = true;
        }
    }

    private void ToggleFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
        }
        else
        {
            EnterFullScreen();
        }
    }

    private void EnterFullScreen()
    {
        // Without this guard a second call would overwrite the saved state with the full-screen
        // values, and exiting could not restore the window.
        if (_isFullScreen)
        {
            return;
        }

        // 保存當前狀態
        _previousWindowState = WindowState;
        _previousWindowStyle = WindowStyle;
        _previousResizeMode = ResizeMode;

        // 設置視窗為全螢幕
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;

        // 設置為系統層級的全螢幕（包含工作列和系統選單）
        // 使用最高 Z-Order，確保遮蔽所有其他活動
        Topmost = true;

        // 隱藏 Windows 工作列
        try
        {
            // The handle is zero before the window's native source exists, in which case the
            // native call is skipped.
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero)
            {
                // NOMOVE, NOSIZE and NOZORDER make Windows ignore the position, size and
                // insert-after arguments, so only FRAMECHANGED acts: the frame is recalculated
                // after the style change.
                SetWindowPos(windowHandle, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            }
        }
        catch (Exception ex)
        {
            // Failure is only logged; full-screen mode is still entered.
            DebugHelper.LogWarning($"無法隱藏工作列: {ex.Message}");
        }

        _isFullScreen = true;

        DebugHelper.LogSuccess("已進入全螢幕模式");
    }

    private void ExitFullScreen()
    {
        if (!_isFullScreen)
        {
            return;
        }

        // 停止強制置頂
        Topmost = false;

        // 恢復視窗狀態
        WindowStyle = _previousWindowStyle;
        ResizeMode = _previousResizeMode;
        WindowState = _previousWindowState;

        _isFullScreen = false;

        DebugHelper.LogSuccess("已退出全螢幕模式");
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _resourceServer?.Stop();
        _tizenApiHandler?.Dispose();

        // 強制垃圾回收以完全釋放檔案控制代碼
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    private async void InitializeAsync()
    {
        // 設定 WebView2 環境並啟用 AJAX 和 JavaScript 支援
        var userDataFolder = System.IO.Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                @"MIDAZO\AlteVex");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(userDataFolder);

        var webView2EnvironmentOptions = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments =
                string.Join(" ", new[]
                {
                    "--disable-web-security",
                    "--allow-running-insecure-content",
                    "--autoplay-policy=no-user-gesture-required",  // 關鍵：允許無手勢自動播放
                    "--disable-features=VizDisplayCompositor",     // 關閉可能的影響
                    "--ignore-autoplay-restrictions",              // 額外保險
                    "--disable-background-media-suspend"
                })
        };


        // A null browser folder makes WebView2 use the installed runtime, and the user data folder
        // keeps profile data per user.
        var environment = await CoreWebView2Environment.CreateAsync(
            null,
            userDataFolder,
            webView2EnvironmentOptions);
        await webView.EnsureCoreWebView2Async(environment);

        // 配置 WebView2 設定以支援 AJAX 和 JavaScript
        var settings = webView.CoreWebView2.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;

        // 停用瀏覽器的鍵盤快捷鍵
        settings.AreBrowserAcceleratorKeysEnabled = false;

        // 初始化 Tizen API 處理器
        _tizenApiHandler = new TizenApiHandler(webView.CoreWebView2);

        // 設置 WebView 消息處理
        webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

        // 註冊在新的 document 創建時注入 TizenApiBridge
        await InjectTizenBridgeOnDocumentCreated();


        // 在启動服務器前，先列出所有可用的資源
        ResourceDebugger.ListAllEmbeddedResources();

        // 啟動嵌入式資源伺服器（不提供嵌入式索引檔）
        _resourceServer = new EmbeddedResourceServer("");

        // 設置本地檔案根路徑
        _resourceServer.SetLocalFileRootPath(_tizenApiHandler.GetDocumentsPath());

        // Only server start-up and navigation are covered here; an exception earlier in this
        // method is not caught by this block.
        try
        {
            // The page URL is built by direct concatenation with "index.html", so this value must
            // end with a path separator.
            var baseUrl = await _resourceServer.StartAsync();
            _baseUrl = baseUrl;
            DebugHelper.LogSuccess("嵌入式資源伺服器已啟動: " + baseUrl);

            // 設置 API 基礎 URL 到 JavaScript
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                $"window.tizenAPIBaseUrl = '{baseUrl}';");

            // 直接使用伺服器載入主要的 index.html（嵌入式資源 或 本地檔案）
            webView.Source = new Uri($"{baseUrl}index.html");
        }
        catch (Exception ex)
        {
            // On failure nothing is loaded and _baseUrl stays null, so all later web messages are
            // ignored.
            MessageBox.Show($"無法啟動嵌入式資源伺服器: {ex.Message}");
            DebugHelper.LogError($"錯誤詳情: {ex}");
        }
    }

    private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // 只接受本機資源伺服器頁面送來的訊息
            if (_baseUrl == null || !args.Source.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase))
            {
                DebugHelper.LogWarning($"[C#] Ignored message from untrusted source: {args.Source}");
                return;
            }

            var message = args.TryGetWebMessageAsString();
            DebugHelper.Log($"[C#] Received message from JS: {message}");

            if (!string.IsNullOrEmpty(message))
            {
                // 解析 JSON 消息
                var messageData = JsonSerializer.Deserialize<Dictionary<string, object>>(message);
                if (messageData != null)
                {
                    DebugHelper.Log($"[C#] Parsed message type: {messageData.GetValueOrDefault("type", "unknown")}");

                    // A "data" value that is a JSON object reaches HandleApiCall as raw JSON text,
                    // and a missing "data" key throws KeyNotFoundException, which the outer catch
                    // logs.
                    if (messageData.ContainsKey("type") && messageData["type"].ToString() == "tizen_api_call")
                    {
                        var apiData = messageData["data"].ToString();
                        if (apiData != null && _tizenApiHandler != null)
                        {
                            DebugHelper.Log($"[C#] Processing Tizen API call: {apiData}");
                            // 處理 Tizen API 調用
                            var response = await _tizenApiHandler.HandleApiCall(apiData);

                            DebugHelper.Log($"[C#] Tizen API response: {response}");

                            // 發送響應回 JavaScript
                            var responseMessage = JsonSerializer.Serialize(new
                            {
                                type = "tizen_api_response",
                                data = response
                            });

                            DebugHelper.Log($"[C#] Sending response to JS: {responseMessage}");
                            // Sent as a string, so the page receives JSON text and has to parse it
                            // itself.
                            webView.CoreWebView2.PostWebMessageAsString(responseMessage);
                        }
                    }
                    else
                    {
                        DebugHelper.LogWarning($"[C#] Unhandled message type: {messageData.GetValueOrDefault("type", "unknown")}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On any exception the page receives no response message.
            DebugHelper.LogError($"[C#] Error processing WebView message: {ex.Message}");
            DebugHelper.LogError($"[C#] Stack trace: {ex.StackTrace}");
        }
    }

    // 可以添加方法從 C# 發送數據到 JavaScript
    public async void SendDataToJavaScript(string data)
    {
        // Calls made before WebView2 initialization finishes are silently dropped.
        if (webView?.CoreWebView2 != null)
        {
            // Serializing yields a quoted, escaped literal that is valid in JavaScript, e.g. a"b
            // becomes "a\"b"; null becomes "".
            var encodedData = JsonSerializer.Serialize(data ?? string.Empty);
            await webView.CoreWebView2.ExecuteScriptAsync(
                $"console.log('Message from C#: ' + {encodedData}); receiveDataFromCSharp({encodedData});");
        }
    }

    /// <summary>
    /// 在新的 document 創建時注入 TizenApiBridge（使用官方推薦方法）
    /// </summary>
    private async Task InjectTizenBridgeOnDocumentCreated()
    {
        // Errors are logged and not rethrown, so start-up continues without the bridge script.
        try
        {
            string bridgeScript = await GetTizenBridgeScript();

            // 使用官方推薦的 AddScriptToExecuteOnDocumentCreatedAsync 方法
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(bridgeScript);

            DebugHelper.LogSuccess("TizenApiBridge registered for document creation");
        }
        catch (Exception ex)
        {
            DebugHelper.LogError("Failed to register TizenApiBridge on document creation: " + ex.Message);
        }
    }

    private async Task<string> GetTizenBridgeScript()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest names are the default namespace plus the file name.
        const string resourceName = "AlteVex.TizenApiBridge.js";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            // 抛出异常以使错误更明显
            throw new InvalidOperationException(
                $"無法從嵌入式資源 '{resourceName}' 載入 Tizen API Bridge 腳本。\n" +
                "請確認：\n" +
                "1. 檔案 'TizenApiBridge.js' 已存在於專案中。\n" +
                "2. 在 Visual Studio 的屬性視窗中，該檔案的 'Build Action' 已設為 'Embedded resource'。\n" +
                "3. 資源名稱拼寫正確（包含命名空間）。您可以使用 ResourceDebugger.ListAllEmbeddedResources() 來檢查所有可用的資源名稱。");
        }

        // StreamReader defaults to UTF-8 and detects a byte-order mark.
        using var reader = new StreamReader(stream);
        var script = await reader.ReadToEndAsync();
        DebugHelper.LogSuccess("TizenApiBridge script loaded successfully from embedded resource.");
        return script;
    }
}
