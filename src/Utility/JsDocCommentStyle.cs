/*
 * JsDoc comment styles, with None as zero, then single-line and multi-line.
 */
namespace DalroMex.Feather.Utility
{
    public enum JsDocCommentStyle
    {
        None,
        SingleLine,
        MultiLine,
    }
}
