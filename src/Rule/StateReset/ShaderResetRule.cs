/*
 * Reports a shader_set that is still active when the script walk ends, with Source as the only
 * state: the latest shader_set sets it and shader_reset clears it. LintResult then raises GM2003
 * at that call, with a quick fix that appends shader_reset(). The whole walk is skipped when
 * GM2003 is ignored.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Checks for consistent shader usage.
/// </summary>
[GmlVisitor]
internal sealed class ShaderResetRule(ResourceContext context)
    : SemanticContextualVisitor(context)
{
    protected override void LintResult()
    {
        if (Source?.StartToken is not { } token)
            return;

        Context.RaiseLintMessage(token, "GM2003");
        Context.RaiseQuickFix(token, "Reset Shader", () => RewriteEngine
            .Stage(AppendExpressionRewriter.AtEnd(AstBuilder.Build("\r\nshader_reset();", token.Resource)), Context)
            .Commit());
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2003 == LintType.Ignore)
            return VisitResult.Stop;
        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "shader_set":
                // A later shader_set replaces an earlier one, so only the last unreset call is
                // reported.
                Source = expression;
                break;
            case "shader_reset":
                Source = null;
                break;
        }

        return base.Visit(expression);
    }
}
