/*
 * Finds `if` statements with no else branch, or an empty else block, that only assign a variable
 * when it equals `undefined`, such as `if (x == undefined) x = 5;`. Each match raises GM2061 with
 * a quick fix that rewrites the statement to `x ??= 5;`. Visit checks the pattern, and the nested
 * Rewriter replaces the `if` node whose token matches.
 */
using System;
using Feather.Logic;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class NullishCoalesceFoldRule : ContextualVisitor
{
    public NullishCoalesceFoldRule(ResourceContext context)
        : base(context) { }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2061 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(IfExpression expression)
    {
        // A non-empty else branch means the statement does more than a conditional assignment, so
        // it is left alone.
        if (expression.Else is not null and not BlockExpression { Expressions.Count: 0 })
            return base.Visit(expression);

        // The condition may be written with `=` as well as `==`.
        if (expression.Conditional is not BinaryOperatorExpression { Operator: TokenType.EqualTo or TokenType.Assign } binopCond)
            return base.Visit(expression);

        // The then branch may be a bare statement or a block holding exactly one statement.
        var binopExpr = expression.Then as BinaryOperatorExpression;
        if (binopExpr is null && expression.Then is BlockExpression { Expressions.Count: 1 } block)
            binopExpr = block.Expressions[0] as BinaryOperatorExpression;

        if (binopExpr is null || binopExpr.Operator != TokenType.Assign)
            return base.Visit(expression);

        var lhsCond = binopCond.Left as IdentifierExpression;
        var lhsThen = binopExpr.Left as IdentifierExpression;
        var rhsCond = binopCond.Right as IdentifierExpression;
        // Only `undefined` on the right is matched, so `undefined == x` is not flagged. Both sides
        // must be plain identifiers with the same name, so `self.x` does not qualify.
        if (rhsCond is null or { Value: not "undefined" } || lhsCond is null || lhsThen is null || lhsCond.Value != lhsThen.Value)
            return base.Visit(expression);

        Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM2061");
        Context.RaiseQuickFix(expression.StartToken, expression.EndToken, "Change 'if' statement to '??=' statement", () =>
        {
            // The assignment's target and value nodes become the operands of the new `??=`
            // expression.
            RewriteEngine.Stage(new Rewriter(expression.Token, binopExpr.Left, binopExpr.Right), Context).Commit();
        }, "10_Ungrouped");

        return base.Visit(expression);
    }

    private sealed class Rewriter : RewriteVisitor
    {
        private readonly Token targetToken;
        private readonly Expression lhsExpression;
        private readonly Expression rhsExpression;

        public Rewriter(Token targetToken, Expression lhsExpression, Expression rhsExpression)
        {
            if (targetToken == null) throw new ArgumentNullException(nameof(targetToken));

            this.targetToken = targetToken;
            this.lhsExpression = lhsExpression;
            this.rhsExpression = rhsExpression;
        }

        public override Expression? Visit(IfExpression expression)
        {
            // The identifier takes the whitespace that preceded `if`, and the synthesized `??=`
            // token takes the identifier's old whitespace. Both new tokens reuse the `if` token's
            // resource, line, column and position, and the semicolon has no leading whitespace, so
            // it sits directly after the value.
            if (expression.Token.Equals(targetToken))
            {
                // "Steal" whitespace from lhs identifier
                var whitespaceSwap = lhsExpression.Token.Whitespace;
                lhsExpression.StartToken.Whitespace = targetToken.Whitespace;

                // Synthesize token
                return new BinaryOperatorExpression(
                    new Token(TokenType.NullishCoalesceAssign, "??=", whitespaceSwap, targetToken.Resource, targetToken.Line, targetToken.Column, targetToken.Position),
                    lhsExpression, TokenType.NullishCoalesceAssign, rhsExpression
                )
                { // Add semicolon
                    TerminatingSemicolon = new Token(TokenType.Semicolon, ";", "", targetToken.Resource, targetToken.Line, targetToken.Column, targetToken.Position)
                };
            }

            return base.Visit(expression);
        }
    }
}
