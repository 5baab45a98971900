/*
 * Base for every syntax node: it holds the node's main token and optional paren, brace and
 * terminating-semicolon tokens, dispatches visitors through Accept and defines structural
 * equality. Derived nodes override StartToken and EndToken to widen the span over their children.
 * Their NodeEquals checks their own members first, then calls the base to compare the shared
 * tokens and both span ends. The copy constructor lets rewriters rebuild a node with new children
 * while keeping its surrounding tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public abstract class Expression
    {
        [DebuggerStepThrough]
        public abstract T Accept<T>(IExpressionVisitor<T> visitor);

        public Token Token { get; protected set; }

        public Token LeftParenToken { get; set; }
        public Token RightParenToken { get; set; }
        /// <summary>
        /// Both parens must be present; one alone does not count as grouped.
        /// </summary>
        public bool IsGrouped => LeftParenToken != null && RightParenToken != null;

        public Token LeftBraceToken { get; set; }
        public Token RightBraceToken { get; set; }

        public Token TerminatingSemicolon { get; set; }

        public bool IsSemicolonTerminated => TerminatingSemicolon != null;

        public virtual Token StartToken => Token;

        /// <summary>
        /// A terminating semicolon takes precedence over a right brace, which takes precedence over
        /// the main token.
        /// </summary>
        public virtual Token EndToken => TerminatingSemicolon ?? RightBraceToken ?? Token;

        protected Expression(Token token)
        {
            Token = token;
        }

        protected Expression(Expression expression)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));

            Token = expression.Token;
            LeftParenToken = expression.LeftParenToken;
            RightParenToken = expression.RightParenToken;
            LeftBraceToken = expression.LeftBraceToken;
            RightBraceToken = expression.RightBraceToken;
            TerminatingSemicolon = expression.TerminatingSemicolon;
        }

        public virtual bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other == null)
                return false;

            // StartToken and EndToken are virtual, so this also compares each subclass's computed
            // span ends, not only the stored tokens.
            return Token.Equals(Token, other.Token)
                && Token.Equals(LeftParenToken, other.LeftParenToken)
                && Token.Equals(RightParenToken, other.RightParenToken)
                && Token.Equals(LeftBraceToken, other.LeftBraceToken)
                && Token.Equals(RightBraceToken, other.RightBraceToken)
                && Token.Equals(TerminatingSemicolon, other.TerminatingSemicolon)
                && Token.Equals(StartToken, other.StartToken)
                && Token.Equals(EndToken, other.EndToken);
        }

        /// <summary>
        /// Only the six stored tokens are hashed; the computed start and end are not.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((
                ((Token != null ? Token.GetHashCode() : 0) * 397)
                ^ (LeftParenToken != null ? LeftParenToken.GetHashCode() : 0)) * 397
                ^ (RightParenToken != null ? RightParenToken.GetHashCode() : 0)) * 397
                ^ (LeftBraceToken != null ? LeftBraceToken.GetHashCode() : 0)) * 397)
                    ^ (RightBraceToken != null ? RightBraceToken.GetHashCode() : 0)) * 397)
                    ^ (TerminatingSemicolon != null ? TerminatingSemicolon.GetHashCode() : 0);
        }

        /// <summary>
        /// Hides the inherited static object.Equals for expression arguments, so derived classes
        /// calling Equals(child, that.child) get a structural comparison. Two nulls count as equal;
        /// one null does not.
        /// </summary>
        public static bool Equals(Expression a, Expression b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a == null)
                return false;

            if (b == null)
                return false;

            return a.NodeEquals(b);
        }

        internal static bool CollectionEquals(IReadOnlyList<object> a, IReadOnlyList<object> b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if (a == null)
                return false;

            if (b == null)
                return false;

            if (a.Count != b.Count)
                return false;

            // Expression itself does not override Equals(object), so without this branch elements
            // would reach object.Equals and be compared by reference. Lists of tokens or
            // parameters take the else branch and use their own Equals.
            if (a is IReadOnlyList<Expression> && b is IReadOnlyList<Expression>) {
                var ac = (IReadOnlyList<Expression>) a;
                var bc = (IReadOnlyList<Expression>) b;

                for (int i = 0; i < ac.Count; i++) {
                    if (!Equals(ac[i], bc[i])) {
                        return false;
                    }
                }
            }
            else {
                for (int i = 0; i < a.Count; i++) {
                    if (!Equals(a[i], b[i])) {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
