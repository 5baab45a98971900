/*
 * Represents a call as a callee expression, an argument list, the comma tokens and a stored end
 * token. When the callee is a plain identifier, Function reads and writes its name directly. The
 * span runs from the callee's start to the stored end.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection.Emit;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Call '{Function}'")]
    public sealed class CallExpression : Expression
    {
        /// <summary>
        /// Returns "" when the callee is not an identifier, and setting it then does nothing; for
        /// an identifier callee it mutates that identifier node in place.
        /// </summary>
        public string Function { get => (FunctionExpression as IdentifierExpression)?.Value ?? ""; set { if (FunctionExpression is IdentifierExpression ident) ident.Value = value; }  }

        public IReadOnlyList<Expression> Arguments { get; }

        public Expression FunctionExpression { get; }

        public IReadOnlyList<Token> CommaTokens { get; }

        public Token FunctionToken => FunctionExpression?.Token;

        public override Token StartToken => FunctionExpression?.StartToken;

        public override Token EndToken { get; }

        public CallExpression(Token token, Token endToken, Expression functionExpression, IReadOnlyList<Expression> arguments, IReadOnlyList<Token> commaTokens)
            : base(token)
        {
            FunctionExpression = functionExpression;
            Arguments = arguments;
            CommaTokens = commaTokens;

            EndToken = endToken;
        }

        /// <summary>
        /// Only the arguments are replaced; the callee, commas and end token are shared with the
        /// source node. Renaming through Function on the copy therefore also renames the original.
        /// </summary>
        public CallExpression(CallExpression expression, IReadOnlyList<Expression> arguments)
            : base(expression)
        {
            Arguments = arguments;

            EndToken = expression.EndToken;
            FunctionExpression = expression.FunctionExpression;

            CommaTokens = expression.CommaTokens;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is CallExpression that))
                return false;

            // Argument lists must match in count and pairwise structure; commas are compared here
            // but not hashed below.
            return CollectionEquals(Arguments, that.Arguments)
                && Equals(FunctionExpression, that.FunctionExpression)
                && CollectionEquals(CommaTokens, that.CommaTokens)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();
            hash = hash * 397 ^ (FunctionExpression != null ? FunctionExpression.GetHashCode() : 0);

            for (int i = 0; i < Arguments.Count; i++)
            {
                var expr = Arguments[i];
                hash = hash * 397 ^ expr.GetHashCode();
            }

            return hash;
        }
    }
}
