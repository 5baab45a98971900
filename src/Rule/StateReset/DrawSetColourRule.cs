/*
 * Reports GM2062 when the last draw_set_colour or draw_set_color call in a script is not c_white,
 * and offers draw_set_colour(c_white) as the fix. Both spellings feed the same DrawStateRuleBase
 * tracking.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class DrawSetColourRule : DrawStateRuleBase
{
    public DrawSetColourRule(ResourceContext context) : base(context, "GM2062", "draw_set_colour(c_white);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        var name = expression.Function;
        if(name == "draw_set_colour" || name == "draw_set_color")
        {
            MatchArguments(expression, new ArgSpec("c_white", true));
        }

        return base.Visit(expression);
    }
}
