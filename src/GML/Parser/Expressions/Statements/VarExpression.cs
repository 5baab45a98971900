/*
 * Represents a local, global or static variable declaration statement: the keyword token plus an
 * ordered list of Declaration entries, each a name token with an optional assignment, initializer
 * and trailing comma. The kind is not stored but read from the keyword token's type on each
 * access, and ToString prints it in lower case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class VarExpression : Expression
{
    public enum VarDeclType
    {
        Local,
        Global,
        Static
    }
    public IReadOnlyList<Declaration> Declarations { get; }
    /// <summary>
    /// Maps the Var, GlobalVar and Static token types to the kind; any other type throws
    /// ArgumentOutOfRangeException, but only when Type is read, including from GetHashCode and
    /// ToString.
    /// </summary>
    public VarDeclType Type => Token.Type switch
    {
        TokenType.Var => VarDeclType.Local,
        TokenType.GlobalVar => VarDeclType.Global,
        TokenType.Static => VarDeclType.Static,
        _ => throw new ArgumentOutOfRangeException(nameof(Type))
    };
    /// <summary>
    /// Ends at the last declaration's end, or at the keyword when the list is empty.
    /// </summary>
    public override Token EndToken => Declarations.LastOrDefault()?.EndToken ?? Token;
    public VarExpression([NotNull] Token token, IReadOnlyList<Declaration> declarations) : base(token)
    {
        Declarations = declarations;
    }

    public VarExpression(VarExpression expression, IReadOnlyList<Declaration> declarations) : base(expression)
    {
        Declarations = declarations;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);
    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not VarExpression expr)
            return false;
        return CollectionEquals(Declarations, expr.Declarations) && base.NodeEquals(other);
    }

    public override int GetHashCode()
    {
        int hashCode = base.GetHashCode();
        hashCode = hashCode * 397 ^ Type.GetHashCode();
        for (var i = 0; i < Declarations.Count; ++i)
        {
            var current = Declarations[i];
            hashCode = hashCode * 397 ^ current.GetHashCode();
        }
        return hashCode;
    }

    /// <summary>
    /// Gives "local", "global" or "static", not the source keyword; a var statement prints "local".
    /// </summary>
    public override string ToString() => Type.ToString().ToLower();

    public sealed class Declaration
    {
        public Token Token { get; }
        public Token AssignmentToken { get; }
        public Expression Initializer { get; }
        public Token CommaToken { get; }
        public string Name
        {
            get => Token.Value;
            set => Token.Value = value;
        }
        /// <summary>
        /// For var a = 1, b the first entry ends at its comma, and the second, having no
        /// assignment, ends at its name token.
        /// </summary>
        public Token EndToken => CommaToken ?? Initializer?.EndToken ?? AssignmentToken ?? Token;
        public Declaration(Token token, Token assignmentToken, Expression initializer, Token commaToken = null)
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
            if (obj is not Declaration other)
                return false;
            return Token.Equals(Token, other.Token) && Token.Equals(AssignmentToken, other.AssignmentToken) && Expression.Equals(Initializer, other.Initializer) && Token.Equals(CommaToken, other.CommaToken);
        }

        /// <summary>
        /// Starts from a constant seed and mixes only the name token and initializer; the
        /// assignment and comma tokens that Equals compares are left out, which stays consistent.
        /// </summary>
        public override int GetHashCode() => ((397 * 397 ^ (Token != null ? Token.GetHashCode() : 0)) * 397) ^ (Initializer != null ? Initializer.GetHashCode() : 0);
    }
}
