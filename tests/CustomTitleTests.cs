using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private static DocumentInfo Window(IDocumentRetreiver retriever, string process, int id, string title) =>
        retriever.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = id, WindowHandle = id, WindowTitle = title });

    private static (CustomTitleRetreiver Retriever, string RulesFile) Retriever(params string[] rules)
    {
        var retriever = new CustomTitleRetreiver(Hosting.TempDir(), Hosting.TempDir(), new JumpListRecentFileRetriever());
        File.WriteAllLines(retriever.GetLocalRulesFilePath(), rules);
        return (retriever, retriever.GetLocalRulesFilePath());
    }

    [Fact]
    public void HostAsksRulesOfTheLocalFile()
    {
        var dataDir = Hosting.TempDir();
        using var host = Hosting.Host("Plugins.CustomTitle", dataDir);
        var rulesFile = Path.Combine(dataDir, "Plugins.CustomTitle", "CustomTitlePluginRules.txt");
        File.WriteAllLines(rulesFile, ["devenv\t(.*) - Microsoft Visual Studio"]);

        var document = Window(Assert.Single(host.Retrievers), "devenv", 10, "MySolution - Microsoft Visual Studio");

        Assert.Equal(("MySolution", "MySolution", "CustomTitleRetreiver"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
    }

    [Fact]
    public void RulesPickGroupsAndNames()
    {
        var (retriever, _) = Retriever(
            "# notepad\t(.*) - Notepad",
            "code\t^(.*) - (.*) - Visual Studio Code$\t^(.*) - (.*) - Visual Studio Code$\t$2\t$1",
            "app\t(?:A:(.*)|B:(.*))");

        var code = Window(retriever, "Code", 1, "main.cs - Shop - Visual Studio Code");
        Assert.Equal(("Shop", "main.cs"), (code.DocumentGroupName, code.DocumentName));
        Assert.Equal("second", Window(retriever, "app", 2, "B:second").DocumentGroupName);
        Assert.Null(Window(retriever, "other", 3, "main.cs - Shop - Visual Studio Code"));
        Assert.Null(Window(retriever, "notepad", 4, "todo.txt - Notepad"));
    }

    [Fact]
    public void RulesAreReadAgainWhenTheLocalFileChanges()
    {
        var (retriever, rulesFile) = Retriever("devenv\t(.*) - Microsoft Visual Studio");
        Assert.Null(Window(retriever, "winword", 1, "Report.docx - Word"));

        File.AppendAllLines(rulesFile, ["winword\t(.*) - Word"]);
        DocumentInfo? document = null;
        for (var i = 0; i < 50 && document == null; i++, Thread.Sleep(100))
            document = Window(retriever, "winword", 2 + i, "Report.docx - Word");

        Assert.Equal("Report.docx", document?.DocumentGroupName);
    }

    [Fact]
    public void StartCreatesTheLocalFileAndMovesAnOldGlobalOne()
    {
        CustomTitlePlugin Start(string dataDir, string contentDir) =>
            new(new GlobalAppSettings(dataDir), new JumpListRecentFileRetriever(), new CustomTitleRetreiver(Hosting.TempDir(), contentDir, new JumpListRecentFileRetriever()));

        var (dataDir, contentDir) = (Hosting.TempDir(), Path.Combine(Hosting.TempDir(), "content"));
        Start(dataDir, contentDir).Dispose();
        var localFile = Path.Combine(contentDir, "CustomTitlePluginRules.txt");
        var defaultText = File.ReadAllText(localFile);
        Assert.NotEmpty(defaultText);

        var globalFile = Path.Combine(dataDir, "CustomTitlePluginRules.txt");
        File.WriteAllText(globalFile, "notepad\t(.*) - Notepad");
        Start(dataDir, contentDir).Dispose();
        Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(localFile));
        Assert.False(File.Exists(globalFile));

        File.WriteAllText(globalFile, defaultText);
        Start(dataDir, contentDir).Dispose();
        Assert.False(File.Exists(globalFile));
        Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(localFile));
    }

    [Fact]
    public void JumpListGivesTheFullPathWhenTheSettingIsOn()
    {
        var config = Hosting.TempDir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var jumpLists = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations");
        Directory.CreateDirectory(jumpLists);
        File.WriteAllText(Path.Combine(jumpLists, "a1b2c3.automaticDestinations-ms"), $"{DateTimeOffset.Now.AddHours(-1):o}\t/docs/Report.docx\n");

        var dataDir = Hosting.TempDir();
        using var host = Hosting.Host("Plugins.CustomTitle", dataDir);
        File.WriteAllLines(Path.Combine(dataDir, "Plugins.CustomTitle", "CustomTitlePluginRules.txt"), ["winword\t(.*) - Word"]);
        var retriever = Assert.Single(host.Retrievers);
        Assert.Equal("Report.docx", Window(retriever, "winword", 20, "Report.docx - Word").DocumentName);

        host.Settings.Set("CustomTitle.UseJumpListFullPath", "true");

        Assert.Equal("/docs/Report.docx", Window(retriever, "winword", 21, "Report.docx - Word").DocumentName);
    }
}
