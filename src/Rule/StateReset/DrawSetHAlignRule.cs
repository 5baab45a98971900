/*
 * Reports GM2026 when the last draw_set_halign call in a script is not fa_left, and offers to
 * append draw_set_halign(fa_left). The tracking is done in DrawStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class DrawSetHAlignRule : DrawStateRuleBase
{
    public DrawSetHAlignRule(ResourceContext context) : base(context, "GM2026", "draw_set_halign(fa_left);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "draw_set_halign")
        {
            MatchArguments(expression, new ArgSpec("fa_left", true));
        }

        return base.Visit(expression);
    }
}
