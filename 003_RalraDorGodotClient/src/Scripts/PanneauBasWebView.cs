/*
 * Routes console text and object messages from the host to a page in a web view, and relays parsed
 * page messages to listeners. Console lines written before the page reports it is ready are held
 * in a buffer and replayed when the page's ready message arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RalraDor.Network.CommonLibrary;
using Godot;

public partial class PanneauBasWebView : WebViewOverlayContainer
{
    public event EventHandler<WebViewParsedMessageEventArgs> ParsedMessageReceived;
        
    private bool _isReady = false;
    /// <summary>
    /// Holds console lines in arrival order until the page reports it is ready.
    /// </summary>
    private List<String> _logsInitialBuffer = new List<String>();
    
    
    private PanneauBasWebView()
    {
        WebViewParsedMessageReceived += WebView_onWebViewParsedMessageReceived;
    }

    public void WriteToConsole(string log)
    {
        // Before readiness the line is queued instead of sent, so nothing written early is lost.
        if (_isReady)
        {
            SendMessageToJSSide("console_hote", "ajoute_ligne", new List<string>()
            {
                log
            });
        } else _logsInitialBuffer.Add(log);
    }
    
    public void SaveObjectScreenshot(int id, byte[] pngBytes)
    {
        // The PNG bytes are sent as Base64 text because every message argument is a string.
        SendMessageToJSSide("pont_objets", "sauve_screenshot", new List<string>()
        {
            id.ToString(),
            Convert.ToBase64String(pngBytes)
        });    
    }

    public void SendFullscreenWebviewClosedConfirmationToPontObjet()
    {
        SendMessageToJSSide("pont_objets", "fullscreen_web_fermeture_confirmation", new List<string>());
    }

    private void WebView_onWebViewParsedMessageReceived(object? sender, WebViewParsedMessageEventArgs args)
    {
        Logger.Debug(string.Format("PanneauBasWebView has received a message from its WebView: category '{0}'  action '{1}'", args.Category, args.Action));
        // The !_isReady guard runs the replay once only, since the buffer is null afterwards.
        if (!_isReady && args.Category == "pont_hote" && args.Action == "is_ready")
        {
            _isReady = true;
            // _isReady is already true here, so each buffered line goes to the page in its
            // original order.
            foreach (var log in _logsInitialBuffer)
                WriteToConsole(log);
            // Nothing adds to the buffer once _isReady is true, so it is released.
            _logsInitialBuffer = null;
        }
        Logger.Debug(string.Format("TODO: PanneauBasWebView.ParsedMessageReceived n'est pas attaché, il semble y avoir un doublon avec WebViewParsedMessageReceived qui pourrait expliquer la double initialisation ???", args.Category, args.Action));

        // Every message, the ready one included, is passed on to subscribers.
        ParsedMessageReceived?.Invoke(this, args);
    }
}
