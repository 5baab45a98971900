/*
 * Reports GM2053 when the last tracked gpu_set_alphatestenable call in a script passes something
 * other than false, and offers to append gpu_set_alphatestenable(false). Tracking and push/pop
 * handling are done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetAlphaTestRule : GpuStateRuleBase
{
    public GpuSetAlphaTestRule(ResourceContext context) : base(context, "GM2053", "gpu_set_alphatestenable(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_alphatestenable")
        {
            MatchArguments(expression, new ArgSpec(false));
        }

        return base.Visit(expression);
    }
}
