/*
 * Exercises the example host's fixes, fix, rename and rename-asset commands on fresh copies of the
 * Refactor sample, checking both the printed output and the files written to disk. A quick fix is
 * chosen by the number the fixes listing shows next to its description, so the tests do not depend
 * on the order of the listing. A fix prints each changed file under a '--- path' header. Edits to
 * settings or to project.json are checked after the folder is reopened, where they must still
 * hold.
 */
using Feather.Example;
using Xunit;

namespace Feather.Tests;

public class RefactorTests
{
    /// <summary>The number that `fixes` gives the fix with this description.</summary>
    static string FixNumber(HostRuntime host, string resource, string description) =>
        host.Run("fixes", resource).Lines().First(x => x.EndsWith(" " + description)).Split(' ')[0];

    [Fact]
    public async Task FixesListsTheRulesFixesAndTheConfigureFixes()
    {
        var host = await Host.Open("Refactor");

        var lines = host.Run("fixes", "scr_math").Lines();

        // A fixes line ends with the position as line:first-last columns, a group label and the
        // description. The configure entries put their menu steps in the description, separated by
        // slashes.
        Assert.Contains(lines, x => x.EndsWith(" 2:9-27 10_Ungrouped Change expression to use '\\/' instead"));
        Assert.Contains(lines, x => x.EndsWith(" 2:9-27 100_ConfigureRule Configure Rule 'GM2001'/Configure rule severity/Error"));
    }

    /// <summary>
    /// Each row names a resource, a fix description, the file the fix should change, relative to
    /// the project root, and a fragment that must appear in that file afterwards. Rows that expect
    /// project.json check fixes that change the project file rather than a script. The disable-once
    /// row expects the inserted comment to end in \r\n before the existing if.
    /// </summary>
    [Theory]
    [InlineData("scr_math", "Change expression to use '\\/' instead", "scripts/scr_math/scr_math.gml", "return _value  / 2 == 1.5;")]
    [InlineData("scr_point", "Change expression to use '\\/' instead", "scripts/scr_point/scr_point.gml", "try {\n\tvar half = 3  / 2 == 1.5;")]
    [InlineData("obj_player:Step_0", "Change expression to use '\\/' instead", "objects/obj_player/Step_0.gml", "var pair = { q: 5  / 2 == 1.5, nearest };")]
    [InlineData("scr_math", "Change 'for' statement to 'repeat' statement", "scripts/scr_math/scr_math.gml", "repeat ( 3) {\n\tshow_debug_message(\"tick\");\n}")]
    [InlineData("scr_math", "Wrap in with(all)", "scripts/scr_math/scr_math.gml", "\nwith(all)speed = 0;\n")]
    [InlineData("obj_player:Draw_0", "Reset Draw Setting", "objects/obj_player/Draw_0.gml", "draw_self();\ndraw_set_colour(c_white);")]
    [InlineData("scr_spawn", "Change 'if' statement to '??=' statement", "scripts/scr_spawn/scr_spawn.gml", "total ??= 0;")]
    [InlineData("scr_spawn", "Configure Rule 'GM2061'/Disable once with comment/Disable once with comment", "scripts/scr_spawn/scr_spawn.gml", "// Feather disable once GM2061\r\nif (total")]
    [InlineData("scr_spawn", "Scope as instance variable", "scripts/scr_spawn/scr_spawn.gml", "\ntotal = spawn_enemies(3);")]
    [InlineData("scr_point", "Scope as local variable", "scripts/scr_point/scr_point.gml", "\tvar px = 1;\n\tpx = 2;")]
    [InlineData("scr_spawn", "Create JSDoc Header", "scripts/scr_spawn/scr_spawn.gml", "/// @param {real} _count Description\n")]
    [InlineData("obj_player:Step_0", "Add event 'Event User 0'", "project.json", "\"Other_10\"")]
    [InlineData("obj_player:Step_0", "Add event 'Event User 1'", "project.json", "\"Create_0\",\n        \"Other_11\"")]
    [InlineData("obj_player:Step_0", "Add missing Variable Definition 'armour'", "project.json", "\"name\": \"armour\"")]
    [InlineData("scr_math", "Create GMSprite 'spr_missing'", "project.json", "\"spr_missing\"")]
    public async Task FixChangesTheFilesAndPrintsThem(string resource, string description, string file, string expected)
    {
        var host = await Host.Open("Refactor");

        // FixNumber runs fixes first on the same host, so the number it returns belongs to the
        // listing that fix then reads.
        var output = host.Run("fix", resource, FixNumber(host, resource, description));

        // The header is matched together with its newline, so a path that is only the start of a
        // longer one does not pass.
        Assert.Contains("--- " + file + "\n", output);
        Assert.Contains(expected, File.ReadAllText(host.FileOf(file)));
    }

    [Fact]
    public async Task DeclareAsLocalGoesBeforeAStatementHoldingAFunction()
    {
        var host = await Host.Open("Refactor");
        // Strict types is switched on before FixNumber runs, so the fixes listing it reads is made
        // under that setting.
        host.Settings.UseStrictTypes = true;

        host.Run("fix", "obj_player:Create_0", FixNumber(host, "obj_player:Create_0", "Declare as local variable"));

        // The whole file is compared. The declaration goes in as its own line, with undefined as
        // the value, between score = 0 and the call that passes a function.
        Assert.Equal("score = 0;\nvar ghost = undefined;\nshow_debug_message(ghost, function() {});\n",
            File.ReadAllText(host.FileOf("objects/obj_player/Create_0.gml")));
    }

    [Fact]
    public async Task SeverityFixIsSavedForTheNextStart()
    {
        var host = await Host.Open("Refactor");
        host.Run("fix", "scr_math", FixNumber(host, "scr_math", "Configure Rule 'GM2001'/Configure rule severity/Error"));

        // Reopening the same folder reloads the project, so the Error severity that lint reports
        // must come from what the fix saved.
        await host.Open(host.Folder.Root);

        Assert.Contains(host.Run("lint").Lines(), x => x.StartsWith("scr_math 2:9 GM2001 Error "));
    }

    [Fact]
    public async Task RenameFollowsTheIdentifierAcrossTheProject()
    {
        var host = await Host.Open("Refactor");

        // The arguments are resource, line, column and new name. The first rename's printed diff
        // is kept, and the second rename is checked on disk only.
        var output = host.Run("rename", "obj_enemy:Create_0", "2", "3", "spawn_foes");
        host.Run("rename", "scr_spawn", "5", "10", "_amount");

        Assert.Contains("--- objects/obj_enemy/Create_0.gml\nhp = 10;\nspawn_foes(1);\n", output);
        var script = File.ReadAllText(host.FileOf("scripts/scr_spawn/scr_spawn.gml"));
        // Both renames land in scr_spawn: the function renamed from obj_enemy's call site, and the
        // parameter renamed at 5:10 together with its use in the loop.
        Assert.StartsWith("function spawn_foes(_amount) {\n\tfor (var i = 0; i < _amount; i++) {", script);
        Assert.Contains("var total = spawn_foes(3);", script);
    }

    [Theory]
    [InlineData(true, "instance_create_layer(0, 0, \"Instances\", obj_foe);")]
    [InlineData(false, "instance_create_layer(0, 0, \"Instances\", obj_enemy);")]
    public async Task RenameAssetRefactorsReferencesWhenTheSettingsSaySo(bool refactor, string expected)
    {
        var host = await Host.Open("Refactor");
        // Settings is cast to HostSettings to reach the asset-rename option and Save. The folder
        // is then reopened, so rename-asset runs with the saved value.
        var settings = (HostSettings)host.Settings;
        settings.RefactorAssetNamesOnRename = refactor;
        settings.Save();
        await host.Open(host.Folder.Root);

        host.Run("rename-asset", "obj_enemy", "obj_foe");

        // The script's reference changes only when the setting is on, but both rows expect the
        // object's folder and its name in project.json to be renamed.
        Assert.Contains(expected, File.ReadAllText(host.FileOf("scripts/scr_spawn/scr_spawn.gml")));
        Assert.True(File.Exists(host.FileOf("objects/obj_foe/Create_0.gml")));
        Assert.Contains("\"name\": \"obj_foe\"", File.ReadAllText(host.FileOf("project.json")));
    }

    [Fact]
    public async Task FixAndRenameRefuseWhatIsNotThere()
    {
        var host = await Host.Open("Refactor");

        // Each refusal comes out of Host.Run as an ArgumentException, whose message names the fix
        // number, the empty position, or the name that cannot be renamed.
        Assert.Equal("No quick fix 999 for scr_math.", Assert.Throws<ArgumentException>(() => host.Run("fix", "scr_math", "999")).Message);
        Assert.Equal("No identifier at 7:1 in scr_spawn.", Assert.Throws<ArgumentException>(() => host.Run("rename", "scr_spawn", "7", "1", "x")).Message);
        Assert.Equal("'instance_create_layer' cannot be renamed.", Assert.Throws<ArgumentException>(() => host.Run("rename", "scr_spawn", "3", "5", "x")).Message);
    }
}
