/*
 * Reports GM2056 when the last tracked gpu_set_texrepeat call in a script passes something other
 * than false, and offers to append gpu_set_texrepeat(false). Tracking and push/pop handling are
 * done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetTexRepeatRule : GpuStateRuleBase
{
    public GpuSetTexRepeatRule(ResourceContext context) : base(context, "GM2056", "gpu_set_texrepeat(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_texrepeat")
        {
            MatchArguments(expression, new ArgSpec(false));
        }

        return base.Visit(expression);
    }
}
