/*
 * Reports GM2049 when the last tracked gpu_set_zfunc call in a script is not cmpfunc_lessequal,
 * and offers to append gpu_set_zfunc(cmpfunc_lessequal). Tracking and push/pop handling are done
 * in GpuStateRuleBase.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class GpuSetZFuncRule : GpuStateRuleBase
{
    public GpuSetZFuncRule(ResourceContext context) : base(context, "GM2049", "gpu_set_zfunc(cmpfunc_lessequal);")
    {
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "gpu_set_zfunc")
        {
            MatchArguments(expression, new ArgSpec("cmpfunc_lessequal", true));
        }

        return base.Visit(expression);
    }
}
