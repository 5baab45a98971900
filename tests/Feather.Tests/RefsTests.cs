using Xunit;

namespace Feather.Tests;

public class RefsTests
{
    [Fact]
    public async Task RefsListsTheLocalVariableUnderTheCursor()
    {
        var host = await Host.Open("Refs");

        Assert.Equal(["scr_refs 9:5", "scr_refs 11:20"], host.Run("refs", "scr_refs", "9", "6").Lines());
    }

    // A parameter, an instance variable read from another object, a global, a function, a macro,
    // an enum and an enum member (each with its declaration), and a place with no name.
    [Theory]
    [InlineData("scr_refs", 4, 16, "scr_refs 4:15|scr_refs 5:2")]
    [InlineData("obj_hero:Create_0", 1, 1, "obj_healer : Step_0 2:18|obj_hero : Create_0 1:1|obj_hero : Step_0 1:5|obj_hero : Step_0 1:14|obj_hero : Step_0 2:5|obj_hero : Step_0 2:25")]
    [InlineData("scr_refs", 3, 9, "obj_healer : Step_0 3:8|scr_refs 3:8|scr_refs 6:9")]
    [InlineData("scr_refs", 4, 11, "obj_healer : Step_0 1:1|scr_refs 4:10|scr_refs 10:1")]
    [InlineData("scr_refs", 1, 9, "obj_hero : Create_0 1:6|obj_hero : Step_0 1:19|scr_refs 1:8|scr_refs 10:16")]
    [InlineData("scr_refs", 2, 7, "obj_healer : Step_0 3:17|obj_hero : Create_0 2:8|scr_refs 2:6|scr_refs 9:12")]
    [InlineData("obj_hero:Create_0", 2, 14, "obj_healer : Step_0 3:22|obj_hero : Create_0 2:13|scr_refs 2:18")]
    [InlineData("scr_refs", 5, 1, "Nothing to find at 5:1 in scr_refs.")]
    public async Task RefsFindsEveryKindOfName(string resource, int line, int column, string expected)
    {
        var host = await Host.Open("Refs");

        Assert.Equal(expected.Split('|'), host.Run("refs", resource, line.ToString(), column.ToString()).Lines());
    }
}
