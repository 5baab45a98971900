using Xunit;

namespace Feather.Tests;

/// <summary>
/// `complete` on the Complete sample: the cursor stands before the column given, after the partial
/// name (the candidate) and the member chain or `new ` before it.
/// </summary>
public class CompletionTests
{
    private static async Task<string[]> Complete(string resource, int line, int column)
    {
        var host = await Host.Open("Complete");
        return host.Run("complete", resource, line.ToString(), column.ToString()).Lines();
    }

    [Fact]
    public async Task CompleteListsTheMembersOfAConstructedStructRankedByName()
    {
        Assert.Equal(["px InstanceVariable Any", "py InstanceVariable Any"], await Complete("scr_main", 12, 9));
    }

    [Fact]
    public async Task CompleteAfterSelfInCodeWithNoInstanceAnswersWithoutItems()
    {
        Assert.Empty(await Complete("scr_self", 1, 14)); // var k = self.|
    }

    [Fact]
    public async Task CompleteRightAfterTheNewKeywordAsTheCandidateOffersEveryConstructor()
    {
        var host = await Host.Open("Complete");
        File.WriteAllText(host.FileOf("scripts/scr_self/scr_self.gml"), "function Pt() constructor {}\ndraw_sprite(new Pt(), 0, 0, 0);\n");
        host.Run("lint", "scr_self");
        var driver = new DalroMex.Feather.GUI.Intellisense.CodeCompletionDriver(false);

        // The other form an editor gives for `new |`: no context, the keyword as the candidate.
        var items = driver.RequestCodeCompletions(host.Folder.GMProject.FindResourceByName("scr_self"), "new ", "", 2, 17, CancellationToken.None);

        Assert.Equal(["Point", "Pt"], items.Select(x => x.Name));
    }

    [Theory]
    [InlineData("scr_main", 8, 23, "_speed LocalVariable Any", "_steps LocalVariable Any", "total LocalVariable Real")] // total = _steps * |_speed
    [InlineData("scr_main", 15, 32, "hp InstanceVariable Real")]               // obj_player.h|p
    [InlineData("scr_main", 12, 17, "Left InstanceVariable Real", "Right InstanceVariable Real")] // Dir.|Right
    [InlineData("scr_main", 13, 9, "draw_sprite Function Undefined")]          // draw_spr|ite
    [InlineData("scr_main", 14, 14, "spr_player Asset Asset.GMSprite")]        // var sp = spr_|player
    [InlineData("scr_main", 11, 19, "Point Constructor Undefined")]            // new P|oint
    [InlineData("scr_main", 14, 33, "MAX_SPEED BuiltinConstant Unset")]        // steps = MAX|_SPEED
    [InlineData("scr_main", 17, 5, "loop3 Snippet Unset")]                     // loop|3, from snippets/loop3.tmSnippet
    // draw_sprite(|: its sprite parameter puts the sprites ahead of the other locals and names.
    [InlineData("scr_main", 13, 13, "sp LocalVariable Asset.GMSprite", "spr_player Asset Asset.GMSprite", "mask_index BuiltinVariable Asset.GMSprite", "sprite_index BuiltinVariable Asset.GMSprite")]
    [InlineData("scr_main", 16, 9, "steps LocalVariable Real")]                // repeat (|steps): a number first
    // A room instance without creation code has no context: the offline list, from the candidate in its file.
    [InlineData("inst_1A2B", 1, 6, "spr_player Asset Asset.GMSprite")]
    public async Task CompleteRanksTheNamesOfThePlaceFirst(string resource, int line, int column, params string[] first)
    {
        var lines = await Complete(resource, line, column);

        Assert.Equal(first, lines.Take(first.Length));
    }
}
