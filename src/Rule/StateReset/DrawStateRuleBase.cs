/*
 * Shared tracking for rules that want a draw setting back at its default by the end of a script. A
 * derived rule's call visitor passes each matching call to MatchArguments. That method keeps the
 * call in Source when its arguments differ from the given specs and clears Source when they match,
 * so only the last such call counts. LintResult then reports Source under the rule's code and,
 * when fix text was given, offers to append that text on a new line.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using static DalroMex.Feather.GML.Parser.Evaluator;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

abstract class DrawStateRuleBase : SemanticContextualVisitor
{
    string errorCode;
    string? quickFix;

    public DrawStateRuleBase(ResourceContext context, string code, string? fix) : base(context)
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
        var m = expression.ExpectArguments(argSpecs);
        // ExpectArguments can also return null, and that case clears Source just like a match.
        if(m == false)
            Source = expression;
        else if(m == true)
            Source = null;
        else
            Source = null;
    }

    protected override void LintResult()
    {
        var token = Source?.StartToken;
        if(token != null)
        {
            Context.RaiseLintMessage(token, errorCode);

            if(quickFix != null)
                Context.RaiseQuickFix(token, "Reset Draw Setting", () =>
                {
                    var fix = "\r\n" + quickFix;
                    var clear = AppendExpressionRewriter.AtEnd(AstBuilder.Build(fix, token.Resource));
                    RewriteEngine.Stage(clear, Context).Commit();
                });
        }
    }
}
