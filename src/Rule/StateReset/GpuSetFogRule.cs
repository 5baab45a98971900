/*
 * Reports GM2050 when the last tracked gpu_set_fog call in a script differs from false, c_black, 0
 * and 1 in any of its four arguments. The quick fix appends exactly that call, and tracking is
 * done in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetFogRule : GpuStateRuleBase
{
    public GpuSetFogRule(ResourceContext context) : base(context, "GM2050", "gpu_set_fog(false, c_black, 0, 1);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_fog")
        {
            MatchArguments(expression, new ArgSpec(false), new ArgSpec("c_black", true), new ArgSpec(0.0), new ArgSpec(1.0));
        }

        return base.Visit(expression);
    }
}
