/*
 * Reports GM2048 when the last tracked gpu_set_blendenable call in a script passes something other
 * than true, and offers to append gpu_set_blendenable(true). Tracking and push/pop handling are
 * done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetBlendEnableRule : GpuStateRuleBase
{
    public GpuSetBlendEnableRule(ResourceContext context) : base(context, "GM2048", "gpu_set_blendenable(true);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_blendenable")
        {
            MatchArguments(expression, new ArgSpec(true));
        }

        return base.Visit(expression);
    }
}
