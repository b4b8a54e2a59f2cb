// The example host: loads the plug-ins, then answers commands read from standard input.
using Example;

var dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "plugins-example"));
Directory.CreateDirectory(dataDir);
using var host = new PluginHost(dataDir, Console.Out);
Console.WriteLine($"data folder: {dataDir}");
Console.WriteLine("commands: window <process> <pid> <title…> | setting <key> <value> | day <timeline.json> <yyyy-mm-dd> | search <timeline.json> <from> <to> [query] | quit");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "quit":
                return;
            case "window" when words.Length >= 3:
                host.Window(words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3)), Console.Out);
                break;
            case "setting" when words.Length == 3:
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"setting: {words[1]} = {words[2]}");
                break;
            case "day" when words.Length == 3:
                host.Day(host.LoadTimeline(words[1]), DateOnly.Parse(words[2]), Console.Out);
                break;
            case "search" when words.Length >= 4:
                host.Search(host.LoadTimeline(words[1]), DateOnly.Parse(words[2]), DateOnly.Parse(words[3]), string.Join(' ', words.Skip(4)), Console.Out);
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.GetType().Name}: {e.GetBaseException().Message}");
    }
}
