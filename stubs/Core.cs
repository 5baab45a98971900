// Stand-in for the editor's resource model (SolbeTec.Core.Utils): only the members Feather calls.
using System.Xml;
using System.Xml.Linq;

namespace SolbeTec.Core.Utils;

public enum eLog
{
    Info,
    Always
}

/// <summary>The editor's log: here standard error.</summary>
public static class Log
{
    public static void Write(eLog level, string text) => Console.Error.Write($"[{level}] {text}");

    public static void WriteLine(eLog level, string text) => Console.Error.WriteLine($"[{level}] {text}");
}

public static class YYDebug
{
    public static void PrintException(string where, Exception exception) =>
        Log.WriteLine(eLog.Always, $"{where}: {exception}");
}

public static class FileIO
{
    public static bool CheckFolderExists(string path) => Directory.Exists(path);

    public static string[] GetFileNamesFromFolder(string path) => Directory.GetFiles(path);

    public static string GetExtension(string path) => Path.GetExtension(path);
}

/// <summary>A TextMate snippet file: a property list whose "tabTrigger" (or "name") and "content" keys are read.</summary>
public sealed class TextMateSnippet
{
    public string Name { get; private init; }
    public string Content { get; private init; }

    /// <summary>A file that cannot be read gives a snippet with no name.</summary>
    public static TextMateSnippet FromFile(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            string key = null;
            foreach (var element in XDocument.Load(path).Descendants("dict").FirstOrDefault()?.Elements() ?? [])
            {
                if (element.Name == "key")
                {
                    key = element.Value;
                }
                else if (key != null)
                {
                    values[key] = element.Value;
                    key = null;
                }
            }
        }
        catch (Exception e) when (e is IOException or XmlException or UnauthorizedAccessException)
        {
        }
        return new TextMateSnippet
        {
            Name = values.GetValueOrDefault("tabTrigger") ?? values.GetValueOrDefault("name"),
            Content = values.GetValueOrDefault("content")
        };
    }
}
