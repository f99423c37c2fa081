using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Evvibex.Host.Views;

/// One tab's terminal: the local xterm.js page (Terminal/terminal.html) in a WebView2. Messages
/// to the page wait until it says it is ready, so early output isn't lost.
public sealed class TerminalView : UserControl
{
    private const string PageHost = "terminal.evvibex";

    private readonly WebView2 _web = new();
    private readonly List<string> _pending = [];
    private bool _ready;

    /// A message the page posted (input, resize, zoom, paste-image, help, shortcuts, ready).
    public event Action<JsonElement>? MessageReceived;

    public TerminalView(Task<CoreWebView2Environment> webViewEnvTask)
    {
        Content = _web;
        _ = InitializeAsync(webViewEnvTask);
    }

    public void Post(object message)
    {
        string json = JsonSerializer.Serialize(message, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (_ready)
        {
            _web.CoreWebView2.PostWebMessageAsJson(json);
        }
        else
        {
            _pending.Add(json);
        }
    }

    public void FocusTerminal() => _web.Focus();

    private async Task InitializeAsync(Task<CoreWebView2Environment> webViewEnvTask)
    {
        await _web.EnsureCoreWebView2Async(await webViewEnvTask);
        // The page and its scripts are files beside the exe, served under a private host name.
        _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
            PageHost, Path.Combine(AppContext.BaseDirectory, "Terminal"), CoreWebView2HostResourceAccessKind.Allow);
        _web.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            JsonElement message = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
            if (message.GetProperty("type").GetString() == "ready")
            {
                _ready = true;
                _pending.ForEach(_web.CoreWebView2.PostWebMessageAsJson);
                _pending.Clear();
            }
            MessageReceived?.Invoke(message);
        };
        _web.CoreWebView2.Navigate($"https://{PageHost}/terminal.html");
    }
}
