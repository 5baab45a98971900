/*
 * Fixes a numeric code for each completion kind, from 0 to 12, with None as zero and therefore the
 * default.
 */
namespace DalroMex.Feather.GUI.Intellisense
{
    public enum FeatherCompletionItemKind
    {
        None = 0,
        Function = 1,
        Constructor = 2,
        LocalVariable = 3,
        InstanceVariable = 4,
        BuiltinVariable = 5,
        GlobalVariable = 6,
        Enum = 7,
        EnumMember = 8,
        Keyword = 9,
        BuiltinConstant = 10,
        Asset = 11,
        Snippet = 12,
    }
}
