/*
 * Tracks the net count of gpu_push_state over gpu_pop_state calls during the walk, keeping in
 * Source the latest call seen while that count is nonzero. LintResult then reports from that call:
 * GM2042 when code paths disagree, otherwise GM2035 or GM2041 with a quick fix that appends the
 * balancing call.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Checks for consistent GPU stack usage.
/// </summary>
[GmlVisitor]
internal sealed class GpuStackRule(ResourceContext context)
    : SemanticContextualVisitor(context)
{
    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "gpu_push_state":
                SetRange(+1, true);
                break;
            case "gpu_pop_state":
                SetRange(-1, true);
                break;
        }
        // Every call visited, not only a push or a pop, refreshes Source while the count is
        // nonzero, so the reported token is the latest call seen.
        if (RangeEquals(0))
            Source = null;
        else
            Source = expression;
        return base.Visit(expression);
    }

    protected override void LintResult()
    {
        if (Source?.StartToken is not { } token)
            return;
        if (InconsistentCodePaths)
        {
            Context.RaiseLintMessage(token, "GM2042");
            return;
        }

        // A positive range appends a pop: two pushes and one pop leave 1, so the fix adds
        // gpu_pop_state(). Any other range appends a push.
        var pop = RangeGreaterThan(0);
        var metaLint = pop ? "GM2035" : "GM2041";
        Context.RaiseLintMessage(token, metaLint);

        var insert = pop ? "gpu_pop_state();" : "gpu_push_state();";
        Context.RaiseQuickFix(token, "Reset GPU Stack", () => RewriteEngine
            .Stage(AppendExpressionRewriter.AtEnd(AstBuilder.Build("\r\n" + insert, token.Resource)), Context)
            .Commit());
    }
}
