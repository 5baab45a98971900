/*
 * Source holds the open vertex_begin call. A begin while one is open raises GM2008, an end with
 * nothing open raises GM2009, and a vertex data call outside an open block raises GM2010. When the
 * walk ends, LintResult raises GM2011 at a begin that is still open and, if code paths agree,
 * offers a quick fix that appends vertex_end(). The walk is skipped only when all four codes are
 * ignored.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Warns about unpaired <c>vertex_begin</c> and <c>vertex_end()</c> calls.
/// </summary>
[GmlVisitor]
internal sealed class VertexVisitorRule(ResourceContext context)
    : SemanticContextualVisitor(context)
{
    /// <summary>
    /// Names of per-vertex data calls checked in the default branch. Matching is exact and
    /// case-sensitive, because this HashSet&lt;string&gt; uses the default string comparer.
    /// </summary>
    private static readonly HashSet<string> InnerFunctions =
        [
            "vertex_colour",
            "vertex_color",
            "vertex_normal",
            "vertex_position",
            "vertex_position_3d",
            "vertex_argb",
            "vertex_texcoord",
            "vertex_float1",
            "vertex_float2",
            "vertex_float3",
            "vertex_float4",
            "vertex_ubyte4"
        ];

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2011 == LintType.Ignore
         && FeatherRuntime.Settings.LintRule.GM2010 == LintType.Ignore
         && FeatherRuntime.Settings.LintRule.GM2009 == LintType.Ignore
         && FeatherRuntime.Settings.LintRule.GM2008 == LintType.Ignore
           )
            return VisitResult.Stop;
        return base.Visit(expression);
    }

    protected override void LintResult()
    {
        if (Source?.StartToken is not { } token)
            return;

        Context.RaiseLintMessage(token, "GM2011");
        // The fix is withheld when code paths disagree, because an appended vertex_end() would
        // then also follow paths that already closed the block.
        if (!InconsistentCodePaths)
        {
            Context.RaiseQuickFix(token, "Close Vertex Block", () => RewriteEngine
                .Stage(AppendExpressionRewriter.AtEnd(
                    AstBuilder.Build("\r\nvertex_end();", token.Resource)), Context)
                .Commit());
        }
    }

    public override int Visit(CallExpression expression)
    {
        switch (expression.Function)
        {
            case "vertex_begin":
                if (Source != null)
                    Context.RaiseLintMessage(expression.FunctionToken, "GM2008");
                Source = expression;
                break;
            case "vertex_end":
                var result = true;
                if (Source != null)
                {
                    // An end counts as matched only when the open begin holds on every path.
                    // Otherwise GM2009 is still raised, though Source is cleared.
                    if (!InconsistentCodePaths)
                        result = false;
                    Source = null;
                }

                if (result)
                    Context.RaiseLintMessage(expression.FunctionToken, "GM2009");
                break;
            default:
                if (InnerFunctions.Contains(expression.Function))
                    if (Source == null || InconsistentCodePaths)
                        Context.RaiseLintMessage(expression.FunctionToken, "GM2010", expression.Function);
                break;
        }

        return base.Visit(expression);
    }
}
