/*
 * Reports GM2051 when the last tracked gpu_set_cullmode call in a script is not cull_noculling,
 * and offers to append gpu_set_cullmode(cull_noculling). Tracking and push/pop handling are done
 * in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetCullModeRule : GpuStateRuleBase
{
    public GpuSetCullModeRule(ResourceContext context) : base(context, "GM2051", "gpu_set_cullmode(cull_noculling);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_cullmode")
        {
            MatchArguments(expression, new ArgSpec("cull_noculling", true));
        }

        return base.Visit(expression);
    }
}
