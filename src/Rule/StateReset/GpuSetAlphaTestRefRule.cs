/*
 * Reports GM2054 when the last tracked gpu_set_alphatestref call in a script passes something
 * other than 0, and offers to append gpu_set_alphatestref(0). Tracking and push/pop handling are
 * done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetAlphaTestRefRule : GpuStateRuleBase
{
    public GpuSetAlphaTestRefRule(ResourceContext context) : base(context, "GM2054", "gpu_set_alphatestref(0);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_alphatestref")
        {
            MatchArguments(expression, new ArgSpec(0.0));
        }

        return base.Visit(expression);
    }
}
