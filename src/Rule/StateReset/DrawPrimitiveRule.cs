/*
 * Checks that each draw_primitive_begin or draw_primitive_begin_texture call is closed by
 * draw_primitive_end, keeping the open call in Source as the call visitor walks the script. A
 * second begin while one is open raises GM2027, an end with nothing open raises GM2028, and a
 * vertex call outside a block raises GM2029. When InconsistentCodePaths is set, the end and vertex
 * checks report even if a block is open. A begin still in Source when LintResult runs is reported
 * as GM2030.
 */
using System;
using System.Collections.Generic;
using Feather.Logic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class DrawPrimitiveRule : SemanticContextualVisitor
{
    /// <summary>
    /// Vertex calls that are only valid between a begin and an end. Both colour spellings are
    /// listed.
    /// </summary>
    static readonly HashSet<string> InnerFunctions = new()
    {
        "draw_vertex", "draw_vertex_colour", "draw_vertex_color",
        "draw_vertex_texture", "draw_vertex_texture_colour", "draw_vertex_texture_color"
    };

    public DrawPrimitiveRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        var token = Source?.StartToken;
        if(token != null)
        {
            Context.RaiseLintMessage(token, "GM2030");

            // The quick fix is offered only when InconsistentCodePaths is false. It appends
            // draw_primitive_end() on a new line at the end of the script.
            if(!InconsistentCodePaths)
                Context.RaiseQuickFix(token, "Close Primitive Block", () =>
                {
                    var clear = AppendExpressionRewriter.AtEnd(AstBuilder.Build("\r\ndraw_primitive_end();", token.Resource));
                    RewriteEngine.Stage(clear, Context).Commit();
                });
        }
    }

    public override int Visit(ScriptExpression expression)
    {
        // The walk is skipped only when all of its codes are ignored, GM2029 included.
        if(FeatherRuntime.Settings.LintRule.GM2030 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2027 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2028 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2029 == LintType.Ignore)
            return default;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "draw_primitive_begin"
            || expression.Function == "draw_primitive_begin_texture")
        {
            if(Source != null)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2027");
            }

            // A nested begin replaces the earlier one, so only the latest begin can be reported as
            // unclosed.
            Source = expression;
        }
        else if(expression.Function == "draw_primitive_end")
        {
            bool raiseMessage = true;
            if(Source != null)
            {
                if(!InconsistentCodePaths)
                    raiseMessage = false;

                // Source is cleared even when GM2028 is still raised, so the same begin is not
                // also reported as GM2030.
                Source = null;
            }

            if(raiseMessage)
                Context.RaiseLintMessage(expression.FunctionToken, "GM2028");
        }
        else if(InnerFunctions.Contains(expression.Function))
        {
            if(Source == null || InconsistentCodePaths)
                Context.RaiseLintMessage(expression.FunctionToken, "GM2029", expression.Function);
        }

        return base.Visit(expression);
    }
}
