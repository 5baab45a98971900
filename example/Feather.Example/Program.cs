using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Visitors.Debugging;

namespace Feather.Example;

/// <summary>
/// The example program: it starts the library as the editor does and offers each job as a
/// command on a project folder.
/// </summary>
public static class Program
{
    private const string Usage = """
        usage: Feather.Example <command> <project folder> ...
          lint <project>               parse all and print every message
          lint <project> <resource>    re-lint one resource, read afresh from its file
          ast <project> <resource>     print the resource's syntax tree
        A resource is named as lint prints it, e.g. scr_util or obj_player:Step_0.
        """;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        try
        {
            var host = HostRuntime.Start();
            await host.Open(args[1]);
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
            case "lint" when args.Length == 0:
                Lint(host);
                return true;
            case "lint":
                Relint(host, host.FindContext(args[0]));
                return true;
            case "ast":
                host.Output.Write(PrintAst(host.FindContext(args[0])));
                return true;
            default:
                Console.Error.WriteLine(Usage);
                return false;
        }
    }

    public static void Lint(HostRuntime host)
    {
        FeatherRuntime.ParseProject(true);
        host.RunJobs();
        PrintMessages(host, host.Project.Contexts);
    }

    public static void Relint(HostRuntime host, ResourceContext context)
    {
        FeatherRuntime.HACK_FileCache_Remove(context.Container);
        FeatherRuntime.ParseContext(context);
        host.RunJobs();
        PrintMessages(host, host.Project.Contexts.Where(x => x.Container == context.Container));
    }

    /// <summary>
    /// Prints the messages of the contexts (a script's functions hold their own) by the resource
    /// they lie in: resource, line:column, code, severity, text.
    /// </summary>
    private static void PrintMessages(HostRuntime host, IEnumerable<ResourceContext> contexts)
    {
        var messages = contexts.SelectMany(x => x.Messages)
            .OrderBy(x => x.ResourceName, StringComparer.Ordinal).ThenBy(x => x.StartToken?.Line).ThenBy(x => x.StartToken?.Column);
        foreach (var message in messages)
            host.Output.WriteLine($"{message.ResourceName} {message.StartToken?.Line}:{message.StartToken?.Column} {message.Code} {message.Type} {message.Content}");
    }

#pragma warning disable CS0618 // PrintAstVisitor is the library's debugging dump, which is what this command shows.
    public static string PrintAst(ResourceContext context)
    {
        var printer = new PrintAstVisitor(context);
        context.Visit(printer);
        return printer.Result;
    }
#pragma warning restore CS0618
}
