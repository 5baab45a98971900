/*
 * Reports GM2019 when the last draw_set_valign call in a script is not fa_top, and offers to
 * append draw_set_valign(fa_top). The tracking is done in DrawStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class DrawSetVAlignRule : DrawStateRuleBase
{
    public DrawSetVAlignRule(ResourceContext context) : base(context, "GM2019", "draw_set_valign(fa_top);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "draw_set_valign")
        {
            MatchArguments(expression, new ArgSpec("fa_top", true));
        }

        return base.Visit(expression);
    }
}
