/*
 * Lints a fresh copy of the Rules sample once per test and keeps the lines of one resource,
 * comparing them with an exact expected list in order. Rule families that share one check are
 * grouped into theories, and the rest are facts whose comments name the constructs behind each
 * expected position. The bag test lints the whole project with strict types switched on and
 * filters the lines itself, because the setting has to be changed on the host before lint runs.
 */
using Xunit;

namespace Feather.Tests;

/// <summary>
/// One test per rule family on the Rules sample: each resource gives exactly the lines listed, so
/// its negative cases (a reset setting, a balanced pair, an inherited event, a pure call) give none.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The filter adds a space after the name, so scr_gpu does not also take the lines of
    /// scr_gpu_stack. Object events are passed as the full 'object : event' text the linter prints.
    /// </summary>
    private static async Task<string[]> Lint(string resource)
    {
        var host = await Host.Open("Rules");
        return host.Run("lint").Lines().Where(x => x.StartsWith(resource + " ")).ToArray();
    }

    /// <summary>
    /// Rows with one line expect the other state changes in the script to be reset or paired. Rows
    /// with two lines expect the unmatched-call message and the every-path message, in order of
    /// position.
    /// </summary>
    [Theory]
    [InlineData("scr_draw", "scr_draw 3:1 GM2063 Suggestion Draw alpha is changed and not reset to 1 by the end of the script")]
    [InlineData("scr_gpu", "scr_gpu 4:1 GM2050 Suggestion Fog is changed and not reset by the end of the script")]
    [InlineData("scr_gpu_stack",
        "scr_gpu_stack 2:2 GM2041 Warn gpu_pop_state has no matching gpu_push_state",
        "scr_gpu_stack 5:11 GM2042 Warn gpu_push_state and gpu_pop_state do not match on every code path")]
    [InlineData("scr_shader", "scr_shader 1:1 GM2003 Warn shader_set is not followed by shader_reset")]
    [InlineData("scr_surface",
        "scr_surface 2:1 GM2005 Warn surface_set_target is not followed by surface_reset_target",
        "scr_surface 4:11 GM2046 Warn surface_set_target and surface_reset_target do not match on every code path")]
    [InlineData("scr_vertex",
        "scr_vertex 2:2 GM2010 Warn vertex_position is called outside vertex_begin and vertex_end",
        "scr_vertex 3:2 GM2011 Warn vertex_begin is not closed with vertex_end")]
    [InlineData("scr_file",
        "scr_file 1:1 GM2033 Warn file_find_next is called without an open file search",
        "scr_file 2:13 GM2034 Warn file_find_first is not closed with file_find_close")]
    public async Task StateLeftChangedOrUnpaired(string resource, params string[] expected)
    {
        var lines = await Lint(resource);

        // Assert.Equal compares the whole filtered array, so a missing, extra or reordered message
        // fails the row.
        Assert.Equal(expected, lines);
    }

    [Fact]
    public async Task NamesBreakingTheSettingsRules()
    {
        var lines = await Lint("scr_naming");

        Assert.Equal([
            "scr_naming 1:8 GM2017 Suggestion This name does not follow the naming rules; suggested name: MAX_HP",
            "scr_naming 2:5 GM2017 Suggestion This name does not follow the naming rules; suggested name: badName",
            "scr_naming 4:5 GM2017 Suggestion This name does not follow the naming rules; suggested name: httpServer",
        ], lines);
    }

    [Fact]
    public async Task UnreachableCode()
    {
        var lines = await Lint("scr_unreachable");

        // After exit, in if (false), in repeat (0), right of false &&, in with (noone).
        Assert.Equal([
            "scr_unreachable 3:2 GM2047 Warn Unreachable code",
            "scr_unreachable 6:2 GM2047 Warn Unreachable code",
            "scr_unreachable 8:12 GM2047 Warn Unreachable code",
            "scr_unreachable 9:24 GM2047 Warn Unreachable code",
            "scr_unreachable 10:14 GM2047 Warn Unreachable code",
        ], lines);
    }

    [Fact]
    public async Task LocalVariableScope()
    {
        var lines = await Lint("scr_scope");

        Assert.Equal([
            "scr_scope 4:20 GM2043 Warn Local variable 'inner' is used outside its scope or before it is declared",
            "scr_scope 5:20 GM2043 Warn Local variable 'later' is used outside its scope or before it is declared",
            "scr_scope 7:5 GM2044 Warn Local variable 'later' is already declared",
        ], lines);
    }

    /// <summary>
    /// The first row expects GM2040 for an event_inherited call in an event that has no parent
    /// event. The second expects one GM2025 for each event reference that the object lacks.
    /// </summary>
    [Theory]
    [InlineData("obj_actor : Create_0", "obj_actor : Create_0 1:1 GM2040 Suggestion event_inherited is called, but this event has no parent event to inherit")]
    [InlineData("obj_enemy : Create_0",
        "obj_enemy : Create_0 3:1 GM2025 Warn Event 'Alarm 1' does not exist in this object",
        "obj_enemy : Create_0 4:1 GM2025 Warn Event 'Event User 2' does not exist in this object")]
    public async Task EventReferencesAndInheritance(string resource, params string[] expected)
    {
        var lines = await Lint(resource);

        Assert.Equal(expected, lines);
    }

    [Fact]
    public async Task VariableDefinitionsPassedToInstanceCreate()
    {
        var lines = await Lint("scr_spawn");

        // Only armour is reported, at column 58 of the first line. Any other names in the same
        // call give no message.
        Assert.Equal(["scr_spawn 1:58 GM2064 Warn 'armour' is not a variable definition of the created object"], lines);
    }

    [Fact]
    public async Task IntegerDivisionComparedWithAFraction()
    {
        var lines = await Lint("scr_division");

        // This is GM2001, the rule whose severity the Refactor tests raise to Error. Here it keeps
        // the Warn severity the Rules sample gives it.
        Assert.Equal(["scr_division 2:5 GM2001 Warn div gives a whole number, so comparing it with a fractional number is never true"], lines);
    }

    [Fact]
    public async Task NullishCheckWithoutElseFolds()
    {
        var lines = await Lint("scr_nullish");

        // The fold to ??= is offered only when the check has no else branch, as the test name
        // states, and here only one line is expected.
        Assert.Equal(["scr_nullish 2:1 GM2061 Suggestion This check can be written with ??="], lines);
    }

    [Fact]
    public async Task UnusedForLoopIndex()
    {
        var lines = await Lint("scr_loop");

        // The third loop reuses the first one's unused index; its own header does not count as a use.
        Assert.Equal(["scr_loop 1:1 GM2004 Suggestion The loop index is never used; a repeat loop would do"], lines);
    }

    [Fact]
    public async Task MemberAccessThroughAll()
    {
        var lines = await Lint("scr_all");

        // A single GM2020 at 1:1 is expected for the whole script.
        Assert.Equal(["scr_all 1:1 GM2020 Warn Avoid accessing members through 'all'"], lines);
    }

    [Fact]
    public async Task SecondImpureCallInArguments()
    {
        var lines = await Lint("scr_calls");

        // The message is placed at 1:41, inside the argument list rather than at the start of the
        // statement.
        Assert.Equal(["scr_calls 1:41 GM2023 Warn Argument evaluation order is not guaranteed, and this argument list has more than one call with side effects"], lines);
    }

    [Fact]
    public async Task NonExistentAssetArgument()
    {
        var lines = await Lint("scr_assets");

        // The message names the resource type, GMSprite, which is also the type in the Refactor
        // tests' Create GMSprite fix.
        Assert.Equal(["scr_assets 1:13 GM1046 Warn GMSprite 'spr_missing' does not exist"], lines);
    }

    [Fact]
    public async Task ConstructorMethodsReadTheConstructorsVariables()
    {
        var host = await Host.Open("Rules");
        // Strict types is set on this host's live settings before lint runs, so the lines filtered
        // below come from a run made under it.
        host.Settings.UseStrictTypes = true;

        // items, set by the constructor, is an Array in a method and in a static method; ghost is never set.
        Assert.Equal(["scr_bag 3:55 GM1013 Warn Variable 'ghost' is read in 'Bag$$put' but never declared"],
            host.Run("lint").Lines().Where(x => x.StartsWith("scr_bag ")));
    }

    [Fact]
    public async Task TypeMismatches()
    {
        var lines = await Lint("scr_types");

        // A JSDoc type against a default, an operand, a built-in's argument (the column is the function
        // keyword's), a built-in's argument count, a JSDoc-typed argument; an is_* check narrows
        // only its own argument, and a parameter set with ??= may be left out.
        Assert.Equal([
            "scr_types 6:15 GM1045 Warn Type String does not match the expected type Real",
            "scr_types 9:9 GM1041 Warn Type mismatch: expected Real, but found String",
            "scr_types 10:13 GM1041 Warn Type mismatch: expected Real, but found Function",
            "scr_types 11:9 GM1019 Warn Function 'abs' takes at most 1 arguments, but 2 are given",
            "scr_types 12:15 GM1041 Warn Type mismatch: expected Array, but found Real",
        ], lines);
    }
}
