// Stand-in for the JumpList package, which no registry serves. It does not read the binary
// *.automaticDestinations-ms format: a stand-in jump list is a text file with one entry a line,
// "<last modified, ISO 8601><TAB><full path>". The app id is the file name without its extension.
using System.Globalization;
using JumpList.Automatic;

namespace JumpList
{
    public static class JumpList
    {
        public static AutomaticDestination LoadAutoJumplist(string sourceFile)
        {
            var entries = File.ReadAllLines(sourceFile)
                .Where(line => line.Contains('\t'))
                .Select(line => line.Split('\t', 2))
                .Select(parts => new DestListEntry(parts[1].Trim(), DateTimeOffset.Parse(parts[0], CultureInfo.InvariantCulture)))
                .ToList();
            return new AutomaticDestination(sourceFile, new AppIdInfo(Path.GetFileNameWithoutExtension(sourceFile)), entries);
        }
    }
}

namespace JumpList.Automatic
{
    public class AutomaticDestination(string sourceFile, AppIdInfo appId, List<DestListEntry> destListEntries)
    {
        public string SourceFile { get; } = sourceFile;
        public AppIdInfo AppId { get; } = appId;
        public List<DestListEntry> DestListEntries { get; } = destListEntries;
    }

    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }
}
