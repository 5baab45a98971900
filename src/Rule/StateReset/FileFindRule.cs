/*
 * Checks that file_find_first is closed by file_find_close, keeping the open call in Source during
 * the walk. A second file_find_first while one is open raises GM2031 and replaces the first. A
 * close with nothing open raises GM2032, and file_find_next outside an open search raises GM2033.
 * With InconsistentCodePaths set, the close and next checks report even when a search is open. A
 * search still open when LintResult runs is reported as GM2034, with no quick fix.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

[GmlVisitor]
sealed class FileFindRule : SemanticContextualVisitor
{
    static readonly HashSet<string> InnerFunctions = new()
    {
        "file_find_next",
    };

    public FileFindRule(ResourceContext context) : base(context)
    {
    }

    protected override void LintResult()
    {
        var token = Source?.StartToken;
        if(token != null)
        {
            Context.RaiseLintMessage(token, "GM2034");
        }
    }

    public override int Visit(ScriptExpression expression)
    {
        // The walk is skipped only when all four codes are ignored.
        if(FeatherRuntime.Settings.LintRule.GM2034 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2031 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2032 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2033 == LintType.Ignore)
            return default;

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        if(expression.Function == "file_find_first")
        {
            if(Source != null)
            {
                Context.RaiseLintMessage(expression.FunctionToken, "GM2031");
            }

            Source = expression;
        }
        else if(expression.Function == "file_find_close")
        {
            bool raiseMessage = true;
            if(Source != null)
            {
                if(!InconsistentCodePaths)
                    raiseMessage = false;

                // Source is cleared either way, so a reported close does not also leave GM2034
                // behind.
                Source = null;
            }

            if(raiseMessage)
                Context.RaiseLintMessage(expression.FunctionToken, "GM2032");
        }
        else if (InnerFunctions.Contains(expression.Function))
        {
            if(Source == null || InconsistentCodePaths)
                Context.RaiseLintMessage(expression.FunctionToken, "GM2033", expression.Function);
        }

        return base.Visit(expression);
    }
}
