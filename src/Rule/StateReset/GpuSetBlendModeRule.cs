/*
 * Reports GM2000 when the last tracked gpu_set_blendmode call in a script is not bm_normal, and
 * offers to append gpu_set_blendmode(bm_normal). Tracking and push/pop handling are done in
 * GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetBlendModeRule : GpuStateRuleBase
{
    public GpuSetBlendModeRule(ResourceContext context) : base(context, "GM2000", "gpu_set_blendmode(bm_normal);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_blendmode")
        {
            MatchArguments(expression, new ArgSpec("bm_normal", true));
        }

        return base.Visit(expression);
    }
}
