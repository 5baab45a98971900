/*
 * Checks that vertex_format_begin and vertex_format_end pair up within a script, with Source
 * holding the open begin call between them. Call visits raise GM2012 for a nested begin, GM2013
 * for an end with nothing open, and GM2014 for an add call outside a block. LintResult raises
 * GM2015 at a begin still open when the walk ends, and adds a quick fix that appends
 * vertex_format_end() when code paths agree.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Warns about unpaired <c>vertex_format_begin</c> and <c>vertex_format_end()</c> calls.
/// </summary>
[GmlVisitor]
internal sealed class VertexFormatRule(ResourceContext context)
    : SemanticContextualVisitor(context)
{
    protected override void LintResult()
    {
        if (Source?.StartToken is not { } token)
            return;

        Context.RaiseLintMessage(token, "GM2015");
        if (!InconsistentCodePaths)
        {
            Context.RaiseQuickFix(token, "Close Vertex Format Block", () => RewriteEngine
                .Stage(AppendExpressionRewriter.AtEnd(
                    AstBuilder.Build("\r\nvertex_format_end();", token.Resource)), Context)
                .Commit());
        }
    }

    public override int Visit(ScriptExpression expression)
    {
        // The walk stops only when GM2012, GM2013, GM2014 and GM2015 are all ignored.
        if (FeatherRuntime.Settings.LintRule.GM2014 == LintType.Ignore && FeatherRuntime.Settings.LintRule.GM2015 ==
            LintType.Ignore
            && FeatherRuntime.Settings.LintRule.GM2012 == LintType.Ignore
            && FeatherRuntime.Settings.LintRule.GM2013 == LintType.Ignore
           )
            return VisitResult.Stop;
        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "vertex_format_begin":
                // A second begin while one is open is reported, then replaces the open call.
                if (Source != null)
                    Context.RaiseLintMessage(expression.FunctionToken, "GM2012");
                Source = expression;
                break;
            case "vertex_format_end":
                // result starts true and is cleared only when a begin is open and the code paths
                // are consistent, so an end matched on only some paths still raises GM2013. Source
                // is cleared either way.
                var result = true;
                if (Source != null)
                {
                    if (!InconsistentCodePaths)
                        result = false;
                    Source = null;
                }

                if (result)
                    Context.RaiseLintMessage(expression.FunctionToken, "GM2013");
                break;
            case "vertex_format_add_colour":
            case "vertex_format_add_color":
            case "vertex_format_add_position":
            case "vertex_format_add_position_3d":
            case "vertex_format_add_texcoord":
            case "vertex_format_add_normal":
            case "vertex_format_add_custom":
                // An add call counts as outside a block when nothing is open or when code paths
                // disagree about whether a block is open.
                if (Source == null || InconsistentCodePaths)
                    Context.RaiseLintMessage(expression.FunctionToken, "GM2014", expression.Function);
                break;
        }

        return base.Visit(expression);
    }
}
