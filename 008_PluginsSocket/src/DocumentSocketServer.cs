/*
 * Runs a local WebSocket server that parses each incoming BrowserMessage and stores it in a static
 * cache, keyed by process id when present and otherwise by lowercased process name. Lookups try
 * the id cache first, then the name cache, after mapping Opera variant names to "opera.exe". A
 * found message becomes a DocumentInfo, with a missing name or group derived from the URL or path.
 * A one-minute timer empties both caches and restarts the server if it has stopped.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using System.Timers;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;


namespace Plugins.Socket;

public partial class DocumentSocketServer
{

    /// <summary>
    /// Static, so DocumentExtension instances that the server creates can write here without a
    /// reference to this object.
    /// </summary>
    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

    /// <summary>
    /// Keys are lowercase because lookups lowercase the incoming process name before searching.
    /// </summary>
    public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
    {
        {"opera_gx.exe", "opera.exe" },
        {"opera_gx", "opera.exe" },
        { "operagx", "opera.exe" },
        { "opera", "opera.exe" },
        { "opera_crashreporter.exe", "opera.exe" },
        { "opera_crashreporte", "opera.exe" },
        { "operacrashreport", "opera.exe" },
        { "operacrashreporter", "opera.exe" },
        { "operacrashreporte", "opera.exe" },
        { "operacrashreporter.exe", "opera.exe" }
    };

    public DocumentSocketServer()
    {
        int? cacheCapacity = null;
        TimeSpan? cacheTime = TimeSpan.FromMinutes(1);
        port = 59845;
        var timer = new System.Timers.Timer()
        {
            AutoReset = true,
            Interval = 60000
        };
        timer.Elapsed += OnTimedEvent;
        timer.Start();
        // The caches must exist before Clear, which empties them and then starts the first
        // listener.
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(cacheCapacity, cacheTime, null, null, null, false);
        DocumentCacheById = new LruCache<int?, BrowserMessage>(cacheCapacity, cacheTime, null, null, null, false);
        Clear();
    }

    public static DocumentInfo GetDocument(string processName, int? processId)
    {
        var message = GetDocumentInternal(processName, processId);
        if (message == null)
            return null;

        return ConvertToDocumentInfo(message);

    }
    private static DocumentInfo ConvertToDocumentInfo(BrowserMessage value)
    {
        // A message without a DocumentType goes through ConvertAsUrl, which sets the type to "Url"
        // and re-enters this method on the typed path.
        if (value.DocumentType == null)
            return ConvertAsUrl(value);

        var type = value.DocumentType;
        var name = value.DocumentName;
        // A DocumentName sent by the browser wins; an unparseable URL yields a null name, so no
        // document is reported.
        if (name == null) { name = PrepareDocumentName(value.Document, type); }
        if (name == null)
            return null;

        var group = value.DocumentGroup;
        // A Url or DevUrl name gives its host as the group; any other type gives the last path
        // segment, so docs/report.txt gives report.txt.
        if (group == null)
            group = PrepareDocumentGroup(name, type);

        return new DocumentInfo
        {
            DocumentGroupName = group,
            DocumentName = name,
            DocumentType = type,
            Title = value.Title
        };
    }
    private static DocumentInfo ConvertAsUrl(BrowserMessage value)
    {
        // Overwrites Document with Url on the message passed in before re-entering.
        value.Document = value.Url;
        value.DocumentType = "Url";
        return ConvertToDocumentInfo(value);
    }

    private static string PrepareDocumentName(string document, string documentType)
    {
        if (documentType == "Url")
        {
            var url = UriParserHelper.TryParse(document);
            if (url == null)
                return null;

            return url.ToString();
        }
        else
        {
            return document;
        }
    }
    private static string PrepareDocumentGroup(string name, string documentType)
    {
        // DevUrl groups by host like Url, but PrepareDocumentName passes DevUrl documents through
        // unparsed.
        if (documentType == "Url" || documentType == "DevUrl")
        {
            var uri = UriParserHelper.TryParse(name);
            if (uri == null)
                return null;

            return uri.Host;
        }
        else
        {
            return Path.GetFileName(name);
        }
    }

    /// <summary>
    /// Null means no message is cached for the process; otherwise the browser's flag is returned,
    /// which may itself be null.
    /// </summary>
    public static bool? IsPrivate(string processName, int? processId)
    {
        var result = GetDocumentInternal(processName, processId);
        if (result == null)
            return null;

        return result.IsPrivate;
    }

    private static BrowserMessage GetDocumentInternal(string processName, int? processId)
    {
        var documentMessage = DocumentCacheById.GetValueOrDefault(processId);
        if (documentMessage == null)
        {
            // Example: "Opera_GX.exe" lowercases to "opera_gx.exe", maps to "opera.exe", and that
            // key is searched; "firefox.exe" has no mapping and is searched as is.
            var mappedProcessName = _mapProcessNames.GetValueOrDefault(processName.ToLower());
            var cacheKey = mappedProcessName?.ToLower();
            if (cacheKey == null) { cacheKey = processName.ToLower(); }
            documentMessage = DocumentCacheByProcessName.GetValueOrDefault(cacheKey);
        }
        return documentMessage;
    }

    /// <summary>
    /// AutoReset makes this fire every 60 seconds, so cached messages last only until the next
    /// tick.
    /// </summary>
    private void OnTimedEvent(Object source, ElapsedEventArgs e)
    {
        Clear();
    }

    private void Clear()
    {
        DocumentCacheById.Clear();
        DocumentCacheByProcessName.Clear();
        // Recreates the listener only when none exists or the old one stopped listening.
        if (wss == null || !wss.IsListening)
        {
            wss = new WebSocketServer(port);
            // Each connection on "/" gets a DocumentExtension, which writes incoming messages into
            // the static caches.
            wss.AddWebSocketService<DocumentExtension>("/");
            wss.Start();
        }
    }

    private int port;
    private WebSocketServer wss;


}

public class DocumentExtension : WebSocketBehavior
{
    public DocumentExtension()
    {
        IgnoreExtensions = true;
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        // A later message for the same id or name replaces the earlier one.
        var message = Newtonsoft.Json.JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
        if (message.ProcessId.HasValue)
        {
            DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
        }
        else
        {
            // Lowercased to match the lowercased lookup in GetDocumentInternal.
            DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
        }

    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(CloseEventArgs e)
    {
    }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e)
    {

    }
}
