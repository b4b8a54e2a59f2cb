using System.Net.WebSockets;
using System.Text;
using Example;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;

namespace Tests;

public sealed class SocketFixture : IDisposable
{
    public PluginHost Host { get; } = Hosting.Host("Plugins.Socket");

    public void Dispose() => Host.Dispose();
}

public class SocketTests(SocketFixture fixture) : IClassFixture<SocketFixture>
{
    private DocumentInfo? Ask(string process, int id) =>
        fixture.Host.Retrievers.Select(r => r.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = id })).FirstOrDefault(d => d != null);

    [Fact]
    public async Task BrowserMessageGivesDocumentAndPrivateStatus()
    {
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri("ws://localhost:59845/"), CancellationToken.None);
        await Task.Delay(300);
        var json = """{"ProcessId":4242,"Url":"https://example.org/a","Title":"A","IsPrivate":true}""";
        await client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        DocumentInfo? document = null;
        for (var i = 0; i < 50 && document == null; i++, await Task.Delay(100))
            document = Ask("chrome.exe", 4242);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

        Assert.NotNull(document);
        Assert.Equal(("Url", "example.org", "https://example.org/a", "A"), (document.DocumentType, document.DocumentGroupName, document.DocumentName, document.Title));
        var status = fixture.Host.StatusProviders.Single().GetApplicationStatus(new ActiveProcess { ProcessName = "chrome.exe", ProcessId = 4242 }, 0);
        Assert.Equal(ApplicationStatus.PrivateWindow, status);
        Assert.Null(Ask("notepad.exe", 1));
    }

    [Fact]
    public void MessagesAreMatchedByProcessNameTypeAndUrl()
    {
        // Unknown id: looked up by process name, Opera's names mapped to opera.exe.
        DocumentSocketServer.DocumentCacheByProcessName["opera.exe"] = new BrowserMessage { ProcessName = "opera.exe", Url = "https://opera.example/x", IsPrivate = false };
        Assert.Equal("opera.example", Ask("opera_gx.exe", 777)?.DocumentGroupName);
        Assert.Equal(ApplicationStatus.RegularWindow, fixture.Host.StatusProviders.Single().GetApplicationStatus(new ActiveProcess { ProcessName = "operagx", ProcessId = 777 }, 0));

        // Another document type: the group is the document's file name.
        DocumentSocketServer.DocumentCacheById[5] = new BrowserMessage { ProcessId = 5, DocumentType = "File", Document = "/home/a/report.txt" };
        var file = Ask("editor", 5);
        Assert.Equal(("File", "report.txt", "/home/a/report.txt"), (file?.DocumentType, file?.DocumentGroupName, file?.DocumentName));

        // A URL that does not parse gives no document.
        DocumentSocketServer.DocumentCacheById[6] = new BrowserMessage { ProcessId = 6, Url = "not a url" };
        Assert.Null(Ask("chrome.exe", 6));
    }
}
