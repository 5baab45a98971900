/*
 * Runs the library from the command line. Main starts the host runtime, opens the project folder
 * given as the second argument and passes the first argument to Run, which maps each command onto
 * library calls. Commands that read analysis results first request a parse and then drain the
 * host's job queue with RunJobs, because queued work does nothing until then. Commands that change
 * files run inside PrintChanges. It snapshots the folder, runs the change and the jobs it queued,
 * saves everything, and prints each file whose text now differs.
 */
using System.Text.RegularExpressions;
using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Visitors.Debugging;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using Feather.Logic;
using SolbeTec.Plugins.Feather.Utility;
using SolbeTec.Resources;

namespace Feather.Example;

/// <summary>
/// The example program: it starts the library as the editor does and offers each job as a
/// command on a project folder.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed to standard error when fewer than two arguments are given and for an unknown
    /// command. Every line and column a command takes is 1-based.
    /// </summary>
    private const string Usage = """
        usage: Feather.Example <command> <project folder> ...
          lint <project>               parse all and print every message
          lint <project> <resource>    re-lint one resource, read afresh from its file
          ast <project> <resource>     print the resource's syntax tree
          fixes <project> <resource>   list the resource's quick fixes, numbered
          fix <project> <resource> <n> apply quick fix n and print the files it changed
          rename <project> <resource> <line> <column> <new name>
                                       rename the identifier at that place across the project
          rename-asset <project> <old name> <new name>
                                       rename an asset; its references follow when the settings say so
          refs <project> <resource> <line> <column>
                                       list every reference to the identifier at that place
          complete <project> <resource> <line> <column>
                                       list the completions for the cursor before that column
        A resource is named as lint prints it, e.g. scr_util or obj_player:Step_0.
        """;

    /// <summary>
    /// Exit codes: 0 on success and 2 for a usage error (too few arguments or an unknown command).
    /// An argument, I/O or data error prints its message and returns 1.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        try
        {
            // Start returns the same runtime on every call, so the library is initialized once per
            // process. Open must finish before any command because it loads the folder and waits
            // for the first parse.
            var host = HostRuntime.Start();
            await host.Open(args[1]);
            // args[2..] holds everything after the project folder; with exactly two arguments it
            // is empty, which selects the whole-project lint.
            return Run(host, args[0], args[2..]) ? 0 : 2;
        }
        catch (Exception e) when (e is ArgumentException or IOException or InvalidDataException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>Runs one command on the open project; false for an unknown command.</summary>
    public static bool Run(HostRuntime host, string command, string[] args)
    {
        switch (command)
        {
            // Case order matters here: the guarded bare lint must come before the lint case that
            // reads args[0].
            case "lint" when args.Length == 0:
                Lint(host);
                return true;
            case "lint":
                Relint(host, host.FindContext(args[0]));
                return true;
            case "ast":
                host.Output.Write(PrintAst(host.FindContext(args[0])));
                return true;
            case "fixes":
                var fixes = QuickFixes(host, host.FindContext(args[0]));
                // Fixes are numbered from 1 in list order. The line and start column are printed
                // with one added to the stored values, and the end column is printed as stored.
                for (int i = 0; i < fixes.Count; i++)
                    host.Output.WriteLine($"{i + 1} {fixes[i].Line + 1}:{fixes[i].ColumnStart + 1}-{fixes[i].ColumnEnd} {fixes[i].Group} {fixes[i].Description}");
                return true;
            case "fix":
                // Fix n is element n-1 of a fresh list built the same way as for the fixes
                // command, so numbers agree as long as the code has not changed in between.
                // ElementAtOrDefault yields null for 0 (index -1) or for a number past the end,
                // and the null becomes the ArgumentException.
                var fix = QuickFixes(host, host.FindContext(args[0])).ElementAtOrDefault(int.Parse(args[1]) - 1)
                    ?? throw new ArgumentException($"No quick fix {args[1]} for {args[0]}.");
                PrintChanges(host, fix.Action);
                return true;
            case "rename":
                var variable = VariableAt(host.FindContext(args[0]), int.Parse(args[1]), int.Parse(args[2]))
                    ?? throw new ArgumentException($"No identifier at {args[1]}:{args[2]} in {args[0]}.");
                // The check comes before anything is staged, so a refused rename leaves every file
                // untouched.
                if (!RenameIdentifierRewriter.IsIdentifierRenameable(variable.Identifier, variable.Context))
                    throw new ArgumentException($"'{variable.Identifier}' cannot be renamed.");
                // Staging and committing run inside PrintChanges, so the rewrite's edits and any
                // work it queues are saved and shown.
                PrintChanges(host, () => RewriteEngine.Stage(new RenameIdentifierRewriter(variable, args[3])).Commit());
                return true;
            case "refs":
                var target = VariableAt(host.FindContext(args[0]), int.Parse(args[1]), int.Parse(args[2]));
                // A place with no identifier is reported but still counts as success. References
                // are sorted by resource name (ordinal), then line, then column, so the listing is
                // the same from run to run.
                if (target == null)
                    host.Output.WriteLine($"Nothing to find at {args[1]}:{args[2]} in {args[0]}.");
                else
                    foreach (var token in FindAllReferences.SearchForVariable(target).OrderBy(x => host.Project.Contexts[x.Resource]?.Name, StringComparer.Ordinal).ThenBy(x => x.Line).ThenBy(x => x.Column))
                        host.Output.WriteLine($"{host.Project.Contexts[token.Resource]?.Name} {token.Line}:{token.Column}");
                return true;
            case "complete":
                // Script-owning contexts are searched first with spaces ignored, so "obj_player :
                // Step_0" and "obj_player:Step_0" match alike. A resource with no such context
                // falls back to a lookup by its exact name, and Complete then serves offline
                // completions for it.
                var resource = host.Project.Contexts.FirstOrDefault(x => x.OwnsScript && x.Name.Replace(" ", "") == args[0].Replace(" ", ""))?.Container
                    ?? host.Folder.GMProject.FindResourceByName(args[0]) ?? throw new ArgumentException($"No resource '{args[0]}' in the project.");
                foreach (var item in Complete(host, resource, int.Parse(args[1]), int.Parse(args[2])))
                    host.Output.WriteLine($"{item.Name} {item.Kind} {item.Type}");
                return true;
            case "rename-asset":
                // The folder's Rename moves the asset's code files along with the name, and
                // PrintChanges shows every file that ends up different, project.json included.
                var asset = host.Folder.GMProject.FindResourceByName(args[0])
                    ?? throw new ArgumentException($"No asset '{args[0]}' in the project.");
                PrintChanges(host, () => host.Folder.Rename(asset, args[1]));
                return true;
            default:
                Console.Error.WriteLine(Usage);
                return false;
        }
    }

    public static void Lint(HostRuntime host)
    {
        // Requesting the parse only queues it on the host. Messages are read after RunJobs has
        // drained the queue, including jobs that the parse itself queues.
        FeatherRuntime.ParseProject(true);
        host.RunJobs();
        PrintMessages(host, host.Project.Contexts);
    }

    public static void Relint(HostRuntime host, ResourceContext context)
    {
        // The host answers this by forgetting the cached text, so the reparse reads the file from
        // disk. Text with unsaved edits is kept.
        FeatherRuntime.HACK_FileCache_Remove(context.Container);
        FeatherRuntime.ParseContext(context);
        host.RunJobs();
        // Messages come from every context sharing the container, so a script's function contexts
        // are printed together with the script.
        PrintMessages(host, host.Project.Contexts.Where(x => x.Container == context.Container));
    }

    /// <summary>
    /// Prints the messages of the contexts (a script's functions hold their own) by the resource
    /// they lie in: resource, line:column, code, severity, text.
    /// </summary>
    private static void PrintMessages(HostRuntime host, IEnumerable<ResourceContext> contexts)
    {
        // A message without a start token sorts before the others of its resource, and its
        // line:column prints as a bare colon.
        var messages = contexts.SelectMany(x => x.Messages)
            .OrderBy(x => x.ResourceName, StringComparer.Ordinal).ThenBy(x => x.StartToken?.Line).ThenBy(x => x.StartToken?.Column);
        foreach (var message in messages)
            host.Output.WriteLine($"{message.ResourceName} {message.StartToken?.Line}:{message.StartToken?.Column} {message.Code} {message.Type} {message.Content}");
    }

    /// <summary>The quick fixes of the resource and of the functions it declares, after a lint.</summary>
    public static List<QuickFixAction> QuickFixes(HostRuntime host, ResourceContext context)
    {
        // A full lint runs first so that the quick-fix lists reflect the current text.
        FeatherRuntime.ParseProject(true);
        host.RunJobs();
        return host.Project.Contexts.Where(x => x.Container == context.Container).SelectMany(x => x.QuickFixes).ToList();
    }

    /// <summary>
    /// The variable that the identifier at a place (1-based line and column) names, resolved as
    /// the editor does; null when no identifier is there.
    /// </summary>
    public static GmlVariable VariableAt(ResourceContext context, int line, int column)
    {
        // Both lookups take the line zero-based. The word lookup gets the column as given, while
        // context resolution below gets it zero-based.
        context.GetExpressionAtPosition(line - 1, column, out var word, out _, out _);
        if (string.IsNullOrEmpty(word))
            return null;
        // A macro stands for its body wherever it is used, so it is known by its name.
        if (context.Project.Macros.TryGetValue(word, out var macro))
            return new GmlVariable(macro.NameToken, macro.Context);
        // The name is resolved against the local, self and other scopes found at that place, and
        // only the variable part of the result is returned.
        ContextUtility.ResolveContextAtPosition(context, line - 1, column - 1, out var local, out var self, out var other);
        return ContextUtility.ResolveVariableFromPath(word, local, self, other, false).variable;
    }

    /// <summary>
    /// The completions offered at a place, as the editor asks for them: the partial identifier
    /// before the cursor is the candidate, and the member chain before it (such as "obj." or
    /// "new ") is the context. A resource with no context (code the library does not analyse)
    /// gets the completions that need none.
    /// </summary>
    public static IReadOnlyList<FeatherCompletionItem> Complete(HostRuntime host, ResourceBase resource, int line, int column)
    {
        // Takes the text before the cursor, read through the folder's cache. Column 1 gives an
        // empty string, and a column more than one past the line's end makes the slice throw. The
        // trailing carriage return is trimmed so CRLF files behave like LF ones.
        var text = host.Folder.Read(host.Folder.CodeFile(resource)).Split('\n')[line - 1].TrimEnd('\r')[..(column - 1)];
        // Group 1 is either "new" with whitespace or a run of dotted members, each optionally
        // indexed; group 2 is the partial identifier and may be empty. For "  hp = obj.pos[2].x",
        // group 1 is "obj.pos[2]." and group 2 is "x". For "v = new Vec" they are "new " and
        // "Vec".
        var match = Regex.Match(text, @"(\bnew\s+|(?:[A-Za-z_][\w]*(?:\[[^\]]*\])?\.)*)([A-Za-z_]\w*)?$");
        // A new driver is built on each call, pointed at the project's snippets folder, and its
        // language cache is refreshed before it is asked for anything.
        var driver = new CodeCompletionDriver(false) { UserSnippetsDirectory = Path.Combine(host.Folder.Root, "snippets") };
        driver.RefreshLanguageSpecCache();
        // Whitespace after new is reduced to one space, so "new   Vec" gives the chain "new ". Any
        // other chain passes through as matched.
        var chain = Regex.IsMatch(match.Groups[1].Value, @"^new\s") ? "new " : match.Groups[1].Value;
        // The offline request takes only the partial identifier; the line, column and chain play
        // no part in it.
        if (host.Project.Contexts[resource] == null)
            return driver.RequestOfflineCodeCompletions(resource, match.Groups[2].Value);
        // A null result becomes an InvalidOperationException naming the resource and place.
        return driver.RequestCodeCompletions(resource, match.Groups[2].Value, chain, line, column, CancellationToken.None)
            ?? throw new InvalidOperationException($"No completions for {resource.name} at {line}:{column}.");
    }

    /// <summary>Runs a change, lets the library reparse as it asks, and prints each file that changed.</summary>
    private static void PrintChanges(HostRuntime host, Action change)
    {
        // Taken before the change so that new and edited files can be told apart by their text
        // afterwards.
        var before = Snapshot(host.Folder.Root);
        change();
        // Jobs run first so that work queued by the change is finished before anything is written.
        host.RunJobs();
        // Code texts are flushed before project.json. Both must be on disk before the second
        // snapshot, which reads only the disk.
        host.Folder.SaveFiles();
        host.Folder.Save();
        // A file counts as changed when its text differs or it is new, since a missing path gives
        // null. A file that disappeared, such as the old path of a moved file, is not printed.
        // Each text follows a "--- path" header and ends with a newline added if it lacks one.
        foreach (var (path, text) in Snapshot(host.Folder.Root).Where(x => before.GetValueOrDefault(x.Key) != x.Value))
            host.Output.Write($"--- {path}\n{text}{(text.EndsWith('\n') ? "" : "\n")}");
    }

    /// <summary>
    /// Paths are relative, use forward slashes and are sorted ordinally, so output order is the
    /// same on every platform. Every file under the root is read in full, project.json included.
    /// </summary>
    private static SortedDictionary<string, string> Snapshot(string root) =>
        new(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .ToDictionary(x => Path.GetRelativePath(root, x).Replace('\\', '/'), File.ReadAllText), StringComparer.Ordinal);

#pragma warning disable CS0618 // PrintAstVisitor is the library's debugging dump, which is what this command shows.
    public static string PrintAst(ResourceContext context)
    {
        // The printer collects its text while the context walks it, so Result is read only after
        // Visit returns.
        var printer = new PrintAstVisitor(context);
        context.Visit(printer);
        return printer.Result;
    }
#pragma warning restore CS0618
}
