/*
 * Runs the example host's lint and ast commands on fresh copies of the Game sample and checks the
 * printed lines, each holding resource, line:column, code, severity and message. Each test opens
 * its own temp copy through Host.Open, so a test that rewrites a file on disk leaves the others
 * untouched.
 */
using Xunit;

namespace Feather.Tests;

public class LintTests
{
    [Fact]
    public async Task LintReportsTheParserTheTypeCheckerAndTheRules()
    {
        var host = await Host.Open("Game");

        var lines = host.Run("lint").Lines();

        Assert.Contains("scr_broken 2:24 GM1100 Error Expected ')' but found ';' instead.", lines);
        Assert.Contains("scr_util 6:9 GM1041 Warn Type mismatch: expected String, but found Real", lines);
        Assert.Contains("scr_util 3:2 GM2047 Warn Unreachable code", lines);
        Assert.Contains("obj_player : Draw_0 2:1 GM2035 Warn gpu_push_state has no matching gpu_pop_state", lines);
        // Assert.Single makes the parser error at 2:24 the only line printed for scr_broken, so
        // any other message for that script fails the test.
        Assert.Single(lines, x => x.StartsWith("scr_broken"));
    }

    [Fact]
    public async Task DirectiveSilencesMessagesUntilRestored()
    {
        var host = await Host.Open("Game");

        var quiet = host.Run("lint").Lines().Where(x => x.StartsWith("scr_quiet")).ToList();

        // The disable once before a line that starts with a macro silences that line too.
        Assert.Equal(["scr_quiet 4:1 GM2063 Suggestion Draw alpha is changed and not reset to 1 by the end of the script"], quiet);
    }

    [Fact]
    public async Task DirectiveForEveryPathSilencesOtherFilesPastTheirOwnDirectives()
    {
        var host = await Host.Open("Game");

        var step = host.Run("lint").Lines().Where(x => x.StartsWith("obj_player : Step_0")).ToList();

        // scr_quiet's "disable GM2016 in *" reaches Step_0, whose own directive stands below the message.
        Assert.Equal(["obj_player : Step_0 2:1 GM2061 Suggestion This check can be written with ??="], step);
    }

    [Fact]
    public async Task RelintReadsTheChangedFile()
    {
        var host = await Host.Open("Game");
        File.WriteAllText(host.FileOf("scripts/scr_util/scr_util.gml"), "draw_set_alpha(0.5);\ndraw_set_alpha(1);\nvar s = \"a\" + 1;\n");

        // Naming the resource runs lint on scr_util alone, and Assert.Equal then allows exactly
        // the one line below.
        var lines = host.Run("lint", "scr_util").Lines();

        Assert.Equal(["scr_util 3:9 GM1041 Warn Type mismatch: expected String, but found Real"], lines);
    }

    [Fact]
    public async Task AstPrintsTheResourceTree()
    {
        var host = await Host.Open("Game");

        // The resource is given as object:event. The tree prints its root ScriptExpression first,
        // and each node line starts with the node's full type name, an identifier node followed by
        // its name.
        var lines = host.Run("ast", "obj_player:Step_0").Lines();

        Assert.StartsWith("DalroMex.Feather.GML.Parser.Expressions.ScriptExpression", lines[0]);
        Assert.Contains(lines, x => x.StartsWith("DalroMex.Feather.GML.Parser.Expressions.IdentifierExpression speed_max"));
        Assert.Contains(lines, x => x.StartsWith("DalroMex.Feather.GML.Parser.Expressions.Statements.IfExpression"));
    }
}
