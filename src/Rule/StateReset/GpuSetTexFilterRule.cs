/*
 * Reports GM2055 when the last tracked gpu_set_texfilter call in a script passes something other
 * than false, and offers to append gpu_set_texfilter(false). Tracking and push/pop handling are
 * done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetTexFilterRule : GpuStateRuleBase
{
    public GpuSetTexFilterRule(ResourceContext context) : base(context, "GM2055", "gpu_set_texfilter(false);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_texfilter")
        {
            MatchArguments(expression, new ArgSpec(false));
        }

        return base.Visit(expression);
    }
}
