/*
 * Counts surface_set_target and surface_set_target_ext calls against surface_reset_target calls
 * and flags the first set call of an unbalanced run when the walk ends. Inconsistent code paths
 * produce GM2046 with no fix. A surplus of set calls produces GM2005 plus a quick fix that appends
 * surface_reset_target(). The walk is skipped only when both codes are ignored.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Warns about unpaired <c>surface_set_target</c> and <c>surface_reset_target()</c> calls.
/// </summary>
[GmlVisitor]
internal sealed class SurfaceSetTarget(ResourceContext context)
    : SemanticContextualVisitor(context)
{
    protected override void LintResult()
    {
        if (Source?.StartToken is not { } token)
            return;

        if (InconsistentCodePaths)
            Context.RaiseLintMessage(token, "GM2046");
        else if (RangeGreaterThan(0))
        {
            Context.RaiseLintMessage(token, "GM2005");
            Context.RaiseQuickFix(token, "Reset Surface", () => RewriteEngine
                .Stage(AppendExpressionRewriter.AtEnd(
                    AstBuilder.Build("\r\nsurface_reset_target();", token.Resource)), Context)
                .Commit());
        }
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2005 == LintType.Ignore && FeatherRuntime.Settings.LintRule.GM2046 ==
            LintType.Ignore
           )
            return VisitResult.Stop;
        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "surface_set_target":
            case "surface_set_target_ext":
                // ??= keeps the first set call of a nested run, so for set, set, reset the token
                // reported is the outer call.
                Source ??= expression;
                SetRange(1, true);
                break;
            case "surface_reset_target":
                SetRange(-1, true);
                break;
        }
        // Once the count is back at zero the pairing is complete, and the next set call starts a
        // fresh Source.
        if (RangeEquals(0))
            Source = null;

        return base.Visit(expression);
    }
}
