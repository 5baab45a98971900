/*
 * Flags equality comparisons (== or !=) where one side is a `div` integer division and the other
 * is a numeric constant with a fractional part, such as `a div 2 == 1.5`. Such a match raises
 * GM2001 with a quick fix that turns `div` into `/`. Visit detects the pattern, and the nested
 * Rewriter later replaces only the matched operator node.
 */
using System;
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class IntegerDivisionRule : ContextualVisitor
{
    public IntegerDivisionRule(ResourceContext context)
        : base(context) { }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2001 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        if (IsEqualityOperator(expression.Operator))
        {
            var left = expression.Left;
            var right = expression.Right;
            // The left side is tried first for each role: in `a div 2 == 1.5`, binop is the left
            // side and number is the right. If both sides are operator expressions, number is null
            // and nothing is flagged.
            var binop = left as BinaryOperatorExpression ?? right as BinaryOperatorExpression;
            var number = left as NumberExpression ?? right as NumberExpression;
            if (binop is not null &&  // Calculation
                    number is not null &&  // with constant
                    binop.Token.Value == "div")  // integer division
            {
                // For 1.5 the check gives 0.5 and is flagged; for 2.0 it gives 0, and the
                // comparison is left alone.
                if (HasDecimal(number.Value))
                {
                    Context.RaiseLintMessage(left.StartToken, right.EndToken, "GM2001");
                    Context.RaiseQuickFix(expression.Token, left.StartToken.Column - 1, right.Token.Column + right.Token.Value.Length - 1, "Change expression to use '\\/' instead", () =>
                    {
                        RewriteEngine.Stage(new Rewriter(binop.Token), Context).Commit();
                    }, "10_Ungrouped");
                }
            }
        }

        return base.Visit(expression);
    }

    private static bool IsEqualityOperator(TokenType type)
    {
        return type == TokenType.EqualTo || type == TokenType.NotEqualTo;
    }

    private static bool HasDecimal(double value)
    {
        // The cast to long truncates toward zero, so -2.5 becomes -2 and the absolute difference
        // is 0.5.
        return Math.Abs(value - (long)value) > double.Epsilon;
    }

    private sealed class Rewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public Rewriter(Token targetToken)
        {
            if (targetToken == null) throw new ArgumentNullException(nameof(targetToken));

            this.targetToken = targetToken;
        }

        public override Expression? Visit(BinaryOperatorExpression expression)
        {
            // Nodes are matched by the flagged `div` token, so only that operation is rewritten;
            // the template keeps both operands unchanged.
            if (expression.Token.Equals(targetToken))
            {
                return AstBuilder.BuildFrom("{Left} / {Right}", expression);
            }

            return base.Visit(expression);
        }
    }
}
