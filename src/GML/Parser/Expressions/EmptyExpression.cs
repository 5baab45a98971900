/*
 * Represents an expression with no content, carrying only its token and the shared brace, paren
 * and semicolon tokens, so two empty nodes are equal exactly when those tokens and their spans
 * match.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class EmptyExpression : Expression
    {
        public EmptyExpression(Token token)
            : base(token) { }

        public EmptyExpression(EmptyExpression expression)
            : base(expression) { }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other) {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is EmptyExpression))
                return false;

            return base.NodeEquals(other);
        }
    }
}
