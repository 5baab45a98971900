/*
 * Shared tracking for rules that want a GPU setting back at its default by the end of a script,
 * like DrawStateRuleBase but aware of gpu_push_state and gpu_pop_state. MatchArguments keeps a
 * non-default call in Source and clears it on a default one, so the last tracked call decides.
 * This class's call visitor runs after the derived rule's check and moves the range up by one on
 * each push and down by one on each pop. LintResult reports Source under the rule's code and can
 * append the fix text on a new line.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

abstract class GpuStateRuleBase : SemanticContextualVisitor
{
    string errorCode;
    string? quickFix;

    public GpuStateRuleBase(ResourceContext context, string code, string? fix) : base(context)
    {
        this.errorCode = code;
        this.quickFix = fix;
    }

    public override int Visit(ScriptExpression expression)
    {
        if(FeatherRuntime.Settings.LintRule.Get(errorCode).Type == LintType.Ignore) return 0;

        return base.Visit(expression);
    }

    protected void MatchArguments(CallExpression expression, params ArgSpec[] argSpecs)
    {
        // Calls are tracked only while RangeEquals(0). Otherwise Source keeps whatever it already
        // held.
        if(!RangeEquals(0)) return;

        var m = expression.ExpectArguments(argSpecs);
        if(m == false)
            Source = expression;
        else if(m == true)
            Source = null;
        else
            Source = null;
    }

    public override int Visit(CallExpression expression)
    {
        switch(expression.Function)
        {
            case "gpu_push_state":
                SetRange(1, true);
                break;

            case "gpu_pop_state":
                // A pop reached while RangeEquals(0) drops any pending setting before the range is
                // lowered.
                if(RangeEquals(0)) Source = null;
                    SetRange(-1, true);
                break;

            default:
                // Don't care about other calls
                break;
        }

        return base.Visit(expression);
    }

    protected override void LintResult()
    {
        var token = Source?.StartToken;
        if(token != null)
        {
            Context.RaiseLintMessage(token, errorCode);

            if(quickFix != null)
                Context.RaiseQuickFix(token, "Reset GPU Setting", () =>
                {
                    var fix = "\r\n" + quickFix;
                    var clear = AppendExpressionRewriter.AtEnd(AstBuilder.Build(fix, token.Resource));
                    RewriteEngine.Stage(clear, Context).Commit();
                });
        }
    }
}
