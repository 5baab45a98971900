/*
 * Represents an indexed access whose kind is recorded as a token type. It holds the target
 * expression, up to two index expressions and the comma between them, and it takes part in visitor
 * dispatch and structural comparison. The first constructor builds a fresh node. The second lets
 * tree rewriters swap the children while keeping the original kind, the end token and the shared
 * brace, paren and semicolon tokens.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class AccessorExpression : Expression
    {
        public Expression Left { get; }

        public Expression IndexX { get; }

        public Expression IndexY { get; }

        public Token IndexXCommaToken { get; }

        public TokenType Type { get; }

        /// <summary>
        /// Starts at the target's own start token so the span covers the whole access; only when
        /// there is no target does it fall back to the node's token.
        /// </summary>
        public override Token StartToken => Left?.StartToken ?? Token;

        public override Token EndToken { get; }

        public AccessorExpression(Token token, Token endToken,
            Expression left, TokenType type, Expression indexX, Expression indexY, Token indexXCommaToken)
            : base(token)
        {
            Left = left;
            Type = type;
            IndexX = indexX;
            IndexY = indexY;

            IndexXCommaToken = indexXCommaToken;

            EndToken = endToken;
        }

        /// <summary>
        /// Type and EndToken are copied from the source node, so a rewrite cannot change the
        /// accessor kind or where the node ends.
        /// </summary>
        public AccessorExpression(AccessorExpression expression,
            Expression left, Expression indexX, Expression indexY, Token indexXCommaToken)
            : base(expression)
        {
            Left = left;
            IndexX = indexX;
            IndexY = indexY;

            IndexXCommaToken = indexXCommaToken;
            Type = expression.Type;
            EndToken = expression.EndToken;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is AccessorExpression that))
                return false;

            return Equals(Left, that.Left)
                && Equals(Type, that.Type)
                && Equals(IndexX, that.IndexX)
                && Equals(IndexY, that.IndexY)
                && Token.Equals(IndexXCommaToken, that.IndexXCommaToken)
                && base.NodeEquals(other);
        }

        /// <summary>
        /// Folds base, EndToken, Left, Type, IndexX and IndexY with the multiply-by-397-then-xor
        /// pattern, and a null child contributes 0. The comma token is left out, which only widens
        /// collisions because NodeEquals still compares it.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((((base.GetHashCode() * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0)) * 397) ^ (Left != null ? Left.GetHashCode() : 0)) * 397)
                ^ Type.GetHashCode()) * 397)
                ^ (IndexX != null ? IndexX.GetHashCode() : 0)) * 397 ^ (IndexY != null ? IndexY.GetHashCode() : 0);
        }
    }
}
