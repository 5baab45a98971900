/*
 * Marks the end of a script with a node that holds only tokens and compares by the shared token
 * fields alone.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;

using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class EndOfScriptExpression : Expression
    {
        public EndOfScriptExpression(Token token)
            : base(token) { }

        /// <summary>
        /// Accepts any expression kind, not only another end marker, and copies just the shared
        /// token fields from it.
        /// </summary>
        public EndOfScriptExpression(Expression expression)
            : base(expression) { }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is EndOfScriptExpression))
                return false;

            return base.NodeEquals(other);
        }
    }
}
