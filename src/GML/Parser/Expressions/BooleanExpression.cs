/*
 * Represents a true or false literal whose value is stored apart from its token. Equality adds the
 * value to the shared token checks. Hashing uses only the inherited token-based GetHashCode, which
 * stays consistent because equal nodes also have equal tokens.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Boolean '{Value}'")]
    public sealed class BooleanExpression : Expression
    {
        public bool Value { get; }

        public BooleanExpression(Token token, bool value)
            : base(token)
        {
            Value = value;
        }

        public BooleanExpression(BooleanExpression expression)
            : base(expression)
        {
            Value = expression.Value;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other) {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is BooleanExpression that))
                return false;

            return Value == that.Value
                && base.NodeEquals(other);
        }
    }
}
