/*
 * Reports GM2063 when the last draw_set_alpha call in a script passes something other than 1, and
 * offers to append draw_set_alpha(1). The tracking is done in DrawStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class DrawSetAlphaRule : DrawStateRuleBase
{
    public DrawSetAlphaRule(ResourceContext context) : base(context, "GM2063", "draw_set_alpha(1);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "draw_set_alpha")
        {
            MatchArguments(expression, new ArgSpec(1.0));
        }

        return base.Visit(expression);
    }
}
