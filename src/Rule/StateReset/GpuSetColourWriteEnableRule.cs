/*
 * Reports GM2052 when the last tracked gpu_set_colourwriteenable call in a script does not pass
 * true for all four arguments; a single differing argument marks the call. The quick fix appends
 * the all-true call. Tracking is done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetColourWriteEnableRule : GpuStateRuleBase
{
    public GpuSetColourWriteEnableRule(ResourceContext context) : base(context, "GM2052", "gpu_set_colourwriteenable(true, true, true, true);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_colourwriteenable")
        {
            MatchArguments(expression, new ArgSpec(true), new ArgSpec(true), new ArgSpec(true), new ArgSpec(true));
        }

        return base.Visit(expression);
    }
}
