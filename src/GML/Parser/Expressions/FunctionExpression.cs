/*
 * Represents a function declaration or literal: an optional name, a parameter list with defaults,
 * an optional constructor marker, an optional base call after a colon, and a body. The first
 * constructor uses the given token as both the base Token and FunctionToken. The second takes the
 * shared tokens from another expression but receives FunctionToken separately, so the two can
 * differ. Equality and hashing include the parameters through the nested Parameter class.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class FunctionExpression : Expression
    {
        /// <summary>
        /// One parameter: its name token, an optional assignment token and default initializer, and
        /// the comma token after it, if any.
        /// </summary>
        public sealed class Parameter
        {
            public Token Token { get; }

            public Token AssignmentToken { get; }

            public Expression Initializer { get; }

            public Token CommaToken { get; }

            /// <summary>
            /// Reads and writes through the token, so renaming a parameter mutates the Token object
            /// itself.
            /// </summary>
            public string Name { get => Token.Value; set => Token.Value = value; }

            public Parameter(Token token, Token assignmentToken, Expression initializer, Token commaToken)
            {
                Token = token;
                AssignmentToken = assignmentToken;
                Initializer = initializer;
                CommaToken = commaToken;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;

                if (!(obj is Parameter that))
                    return false;

                return Token.Equals(Token, that.Token)
                    && Token.Equals(AssignmentToken, that.AssignmentToken)
                    && Expression.Equals(Initializer, that.Initializer)
                    && Token.Equals(CommaToken, that.CommaToken);
            }

            /// <summary>
            /// Seeds with 397*397 and mixes in only Token and Initializer; the assignment and comma
            /// tokens are checked only by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return ((397 * 397) ^
                    (Token != null ? Token.GetHashCode() : 0)) * 397
                    ^ (Initializer != null ? Initializer.GetHashCode() : 0);
            }
        }

        public Token FunctionToken { get; }

        public string FunctionName => Identifier?.Value ?? $"anon_function_{Token.Line}_{Token.Column}";

        public Token Identifier { get; }

        public Token LeftParametersParenToken { get; }

        public Token RightParametersParenToken { get; }

        public IReadOnlyList<Parameter> Parameters { get; }

        public Token ConstructorToken { get; }

        public Token ColonToken { get; }

        public CallExpression Base { get; }

        /// <summary>
        /// True both when there is no identifier and when the identifier's value is null.
        /// </summary>
        public bool IsAnonymous => Identifier?.Value == null;

        public bool IsConstructor => ConstructorToken != null;

        public Expression Body { get; }

        /// <summary>
        /// The function keyword starts the node; the body's left brace stands in only without it.
        /// </summary>
        public override Token StartToken => FunctionToken ?? Body?.LeftBraceToken;

        public override Token EndToken
        {
            get
            {
                // Prefers the body's right brace, then its semicolon, then its end. Without a
                // body, the first one present among the colon, the constructor marker and the name
                // ends the node.
                if (Body != null)
                    return Body.RightBraceToken ?? Body.TerminatingSemicolon ?? Body.EndToken;

                return ColonToken ?? ConstructorToken ?? Identifier;
            }
        }

        public FunctionExpression(Token token, Token identifier, Token leftParametersParenToken, Token rightParametersParenToken, IReadOnlyList<Parameter> parameters,
            Token constructorToken, Expression body, Token colonToken, CallExpression baseDecl)
            : base(token)
        {
            FunctionToken = token;

            Identifier = identifier;
            Parameters = parameters;

            LeftParametersParenToken = leftParametersParenToken;
            RightParametersParenToken = rightParametersParenToken;

            ConstructorToken = constructorToken;

            Body = body;

            ColonToken = colonToken;
            Base = baseDecl;
        }

        public FunctionExpression(Expression expression, Token token, Token identifier, Token leftParametersParenToken, Token rightParametersParenToken, IReadOnlyList<Parameter> parameters,
            Token constructorToken, Expression body, Token colonToken, CallExpression baseFunction)
            : base(expression)
        {
            FunctionToken = token;

            Identifier = identifier;
            Parameters = parameters;

            LeftParametersParenToken = leftParametersParenToken;
            RightParametersParenToken = rightParametersParenToken;

            ConstructorToken = constructorToken;

            Body = body;

            ColonToken = colonToken;
            Base = baseFunction;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is FunctionExpression that))
                return false;

            // Parameters go through the non-expression branch of CollectionEquals and so through
            // Parameter.Equals. The parameter-list paren tokens are not compared, and
            // FunctionToken is compared only through the base StartToken check.
            return Token.Equals(Identifier, that.Identifier)
                && CollectionEquals(Parameters, that.Parameters)
                && Token.Equals(ConstructorToken, that.ConstructorToken)
                && Token.Equals(ColonToken, that.ColonToken)
                && Equals(Base, that.Base)
                && Equals(Body, that.Body)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();

            hash = hash * 397 ^ (Identifier != null ? Identifier.GetHashCode() : 0);
            // Parameters may be null here, so the loop is guarded; Base and ColonToken are not
            // hashed.
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    var param = Parameters[i];
                    hash = hash * 397 ^ param.GetHashCode();
                }
            }

            hash = hash * 397 ^ (ConstructorToken != null ? ConstructorToken.GetHashCode() : 0);
            hash = hash * 397 ^ (Body != null ? Body.GetHashCode() : 0);

            return hash;
        }
    }
}
