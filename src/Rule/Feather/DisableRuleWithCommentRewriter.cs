/*
 * Writes "// Feather disable" and "// Feather restore" line comments into a script for one lint
 * rule code, and raises the quick fixes that run it or change the rule's severity. Script mode
 * puts the disable comment before the script's first token. In Once and Scoped modes every visited
 * statement and expression reports its tokens to ProcessExpression, which tracks the leftmost
 * token on the anchor token's line and the first token on the line after it. After the traversal
 * the disable comment goes before the leftmost token and, in Scoped mode, the restore comment
 * before the other token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Feather.Logic;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.Feather;

internal sealed class DisableRuleWithCommentRewriter : DalroMex.Feather.GML.Rewriting.RewriteVisitor
{
    /// <summary>
    /// Token with the smallest Position on the anchor line; it receives the disable comment.
    /// </summary>
    private Token? earliestToken;
    /// <summary>
    /// The rightmost anchor-line token until a token from the following line appears, then the
    /// following-line token with the smallest Position; it receives the restore comment.
    /// </summary>
    private Token? latestToken;
    private readonly DisableRuleMode mode;
    private readonly string code;
    /// <summary>
    /// Anchor token; only its Line is read, to choose the target line.
    /// </summary>
    private readonly Token token;
    
    public DisableRuleWithCommentRewriter(DisableRuleMode mode, string code, Token token)
    {
        if (code is null) throw new ArgumentNullException(nameof(code));
        if (token is null) throw new ArgumentNullException(nameof(token));
        
        this.mode = mode;
        this.code = code;
        this.token = token;
    }
    
    private void ProcessExpression(Expression expression)
    {
        // Boundary tokens fall back in order, e.g. an expression without a terminating semicolon
        // ends at its right brace, then its right paren, then EndToken.
        Token? startToken = expression.StartToken ?? expression.LeftParenToken ?? expression.LeftBraceToken;
        Token? endToken = expression.TerminatingSemicolon ?? expression.RightBraceToken ?? expression.RightParenToken ?? expression.EndToken;
        // On the anchor line, earliestToken keeps the smallest Position and latestToken the
        // largest.
        if (startToken is not null && startToken.Line == this.token.Line)
        {
            if (earliestToken == null)
            {
                earliestToken = startToken;
            }
            else if (startToken.Position < earliestToken.Position)
            {
                earliestToken = startToken;
            }
        }
        
        if (endToken is not null && endToken.Line == this.token.Line)
        {
            if (latestToken == null)
            {
                latestToken = endToken;
            }
            else if (endToken.Position > latestToken.Position)
            {
                latestToken = endToken;
            }
        }
        
        // A start token on the following line first drops a latestToken from any other line, then
        // keeps the smallest Position there, so the restore comment lands before the first thing
        // on that line.
        if (startToken is not null && startToken.Line == this.token.Line + 1)
        {
            if (latestToken is not null && latestToken.Line != this.token.Line + 1)
            {
                latestToken = null;
            }
            if (latestToken is null)
            {
                latestToken = startToken;
            }
            else if (startToken.Position < latestToken.Position)
            {
                latestToken = startToken;
            }
        }
        
        // End tokens on the following line compete the same way; this covers a statement that
        // starts on the anchor line and ends on the next.
        if (endToken is not null && endToken.Line == this.token.Line + 1)
        {
            if (latestToken is not null && latestToken.Line != this.token.Line + 1)
            {
                latestToken = null;
            }
            if (latestToken is null)
            {
                latestToken = endToken;
            }
            else if (endToken.Position < latestToken.Position)
            {
                latestToken = endToken;
            }
        }
        
        // The expression's own Token counts for both ends on the anchor line, even when its
        // boundary tokens are null or on other lines.
        if (expression.Token is not null && expression.Token.Line == this.token.Line)
        {
            if (earliestToken == null)
            {
                earliestToken = expression.Token;
            }
            else if (expression.Token.Position < earliestToken.Position)
            {
                earliestToken = expression.Token;
            }
            
            if (latestToken == null)
            {
                latestToken = expression.Token;
            }
            else if (expression.Token.Position > latestToken.Position)
            {
                latestToken = expression.Token;
            }
        }
    }
    
    private static void AppendToWhitespace(Token target, string value)
    {
        if (target is null) throw new ArgumentNullException(nameof(target));
        if (value is null) throw new ArgumentNullException(nameof(value));
        
        // Appends the comment and a CRLF, then repeats the indentation that followed the last
        // newline so the token keeps its column. E.g. whitespace "\r\n    " becomes "\r\n    //
        // Feather disable X\r\n    "; with no newline, " " becomes " // Feather disable X\r\n".
        var lastIndexToNewlineWithWhitespace = target.Whitespace.LastIndexOf('\n');
        string? whitespaceAfterLast = lastIndexToNewlineWithWhitespace != -1 ? target.Whitespace.Substring(lastIndexToNewlineWithWhitespace + 1, target.Whitespace.Length - lastIndexToNewlineWithWhitespace - 1) : string.Empty;
        target.Whitespace += value;
        target.Whitespace += "\r\n";
        target.Whitespace += whitespaceAfterLast;
    }
    
    public override Expression Visit(ScriptExpression expression)
    {
        // Script mode writes before the traversal and does not use the collected tokens.
        if (mode == DisableRuleMode.Script)
        {
            AppendToWhitespace(expression.StartToken, "// Feather disable " + code);
        }
        var result = base.Visit(expression);
        // Once writes "disable once <code>", which LintMessageDirectiveVisitor reads as
        // DisableOnce; Scoped writes a plain disable that the restore comment closes. Nothing is
        // written when no anchor-line token was found.
        if (mode is DisableRuleMode.Once or DisableRuleMode.Scoped)
        {
            if (earliestToken is not null)
            {
                string value = "// Feather disable ";
                if (mode == DisableRuleMode.Once)
                {
                    value += "once ";
                }
                value += this.code;
                AppendToWhitespace(earliestToken, value);
            }
        }
        // The restore comment depends only on latestToken, not on whether a disable comment was
        // written.
        if (mode == DisableRuleMode.Scoped && latestToken is not null)
        {
            AppendToWhitespace(latestToken, "// Feather restore " + this.code);
        }
        return result;
    }
    
    /// <summary>
    /// Every statement and expression visit below reports its tokens before descending, so children
    /// are checked against the anchor line too.
    /// </summary>
    public override Expression Visit(BreakExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ContinueExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(DoUntilExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ExitExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ForExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(IfExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(RepeatExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ReturnExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(SwitchExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(VarExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(WhileExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(WithExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(EnumExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(EmptyExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(AccessorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ArrayExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(ArrayLiteralExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(BinaryOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(BlockExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(BooleanExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(CallExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(IdentifierExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(MacroExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(NumberExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(PostfixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(PrefixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override Expression Visit(StringExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    /// <summary>
    /// Raises seven quick fixes in the "100_ConfigureRule" group, with slash-separated titles. The
    /// first three stage a rewrite anchored at startToken, whose line becomes the target line, and
    /// commit it straight away. The other four set the rule's severity on lintItem, save the
    /// settings and pass a Configure entry of code/severity.
    /// </summary>
    public static void RaiseQuickFixes(ResourceContext context, Token startToken, Token endToken, LintMessageMetadata lintItem)
    {
        // Copied to a local so the rewrite closures use the code as it was when the fixes were
        // raised.
        string code = lintItem.Code;
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Disable once with comment/Disable once with comment", () =>
        {
            var result = RewriteEngine.Stage(new DisableRuleWithCommentRewriter(DisableRuleMode.Once, code, startToken), context);
            result.Commit();
        }, "100_ConfigureRule", null);
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Disable once with comment/Disable in script with comment", () =>
        {
            var result = RewriteEngine.Stage(new DisableRuleWithCommentRewriter(DisableRuleMode.Script, code, startToken), context);
            result.Commit();
        }, "100_ConfigureRule", null);
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Disable once with comment/Disable and restore with comments", () =>
        {
            var result = RewriteEngine.Stage(new DisableRuleWithCommentRewriter(DisableRuleMode.Scoped, code, startToken), context);
            result.Commit();
        }, "100_ConfigureRule", null);
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Configure rule severity/Do not show", () =>
        {
            // Changes lintItem itself; Settings.Save writes the change out.
            lintItem.Type = LintType.Ignore;
            FeatherRuntime.Settings.Save();
        }, "100_ConfigureRule", new Dictionary<string, string>{["Configure"] = $"{lintItem.Code}/Ignore"});
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Configure rule severity/Suggestion", () =>
        {
            lintItem.Type = LintType.Suggestion;
            FeatherRuntime.Settings.Save();
        }, "100_ConfigureRule", new Dictionary<string, string>{["Configure"] = $"{lintItem.Code}/Suggestion"});
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Configure rule severity/Warning", () =>
        {
            lintItem.Type = LintType.Warn;
            FeatherRuntime.Settings.Save();
        }, "100_ConfigureRule", new Dictionary<string, string>{["Configure"] = $"{lintItem.Code}/Warn"});
        context.RaiseQuickFix(startToken, endToken, $"Configure Rule '{lintItem.Code}'/Configure rule severity/Error", () =>
        {
            lintItem.Type = LintType.Error;
            FeatherRuntime.Settings.Save();
        }, "100_ConfigureRule", new Dictionary<string, string>{["Configure"] = $"{lintItem.Code}/Error"});
    }
}
