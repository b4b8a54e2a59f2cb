using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

public class ComRetrieverTests
{
    [Theory]
    [InlineData("Plugins.AutoCAD", "acad.exe")]
    [InlineData("Plugins.AutoDeskInventor", "INVENTOR")]
    [InlineData("Plugins.MsProject", "WINPROJ")]
    public void OwnProcessReachesComLookupOthersAreNotAnswered(string plugin, string process)
    {
        using var host = Hosting.Host(plugin);
        var retriever = Assert.Single(host.Retrievers);

        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad.exe", ProcessId = 1, WindowTitle = "x" }));
        var error = Assert.Throws<COMException>(() => retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = 7, WindowTitle = "Drawing1.dwg" }));
        Assert.Equal(unchecked((int)0x800401E3), error.ErrorCode);
    }
}
