/*
 * Holds one lexed unit of source: its kind, text, leading whitespace, owning resource, line,
 * column and offset, plus an optional token it came from through a macro. Constructors either
 * build from raw values or copy another token, optionally replacing its value or its type.
 * Equality compares every field except the macro link, and the hash mixes a subset of those
 * fields, so equal tokens always hash alike.
 */
using System;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
namespace DalroMex.Feather.GML.Lexer;
public sealed class Token
{
    public TokenType Type { get; }
    /// <summary>
    /// Value and Whitespace are writable and GetHashCode reads both, so change them only on tokens
    /// not held as keys in hashed collections.
    /// </summary>
    public string Value { set; get; }
    public ResourceBase Resource { get; }
    public int Line { get; }
    public int Column { get; }
    public int Position { get; }
    public string Whitespace { get; set; }
    public Token MacroReference { get; }
    public Token(TokenType type, string value, string whitespace, ResourceBase resource, int line, int column, int position)
    {
        Type = type;
        Value = value;
        // A null resource throws ArgumentException, so every token built from raw values has a
        // resource; Equals relies on that when it calls Resource.Equals.
        Resource = resource ?? throw new ArgumentException("ResourceID cannot be empty", nameof(resource));
        Line = line;
        Column = column;
        Position = position;
        Whitespace = whitespace;
    }

    public Token(Token token)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
        Type = token.Type;
        Value = token.Value;
        Resource = token.Resource;
        Line = token.Line;
        Column = token.Column;
        Position = token.Position;
        Whitespace = token.Whitespace;
        MacroReference = token.MacroReference;
    }

    public Token(Token token, string value)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
        Type = token.Type;
        Value = value;
        Resource = token.Resource;
        Line = token.Line;
        Column = token.Column;
        Position = token.Position;
        Whitespace = token.Whitespace;
        MacroReference = token.MacroReference;
    }
    public Token(TokenType type, string value, string whitespace, ResourceBase resource, int line, int column, int position, Token macroReference)
    {
        Type = type;
        Value = value;
        Resource = resource ?? throw new ArgumentException("ResourceID cannot be empty", nameof(resource));
        Line = line;
        Column = column;
        Position = position;
        Whitespace = whitespace;
        MacroReference = macroReference;
    }

    /// <summary>
    /// Retyping copy: same text, position, whitespace and macro link under a different kind.
    /// </summary>
    internal Token(Token token, TokenType type)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
        Type = type;
        Value = token.Value;
        Resource = token.Resource;
        Line = token.Line;
        Column = token.Column;
        Position = token.Position;
        Whitespace = token.Whitespace;
        MacroReference = token.MacroReference;
    }
    public override string ToString()
    {
        switch (Type)
        {
            case TokenType.Comment:
            case TokenType.String:
            case TokenType.Identifier:
            case TokenType.Whitespace:
            case TokenType.Number:
            case TokenType.HexLiteral:
                // Text-like kinds show their text capped at 16 characters: a 20-character
                // identifier prints its first 13 characters followed by "...". Other kinds print
                // GetDescription of the kind.
                string val = this.Value;
                if (val.Length > 16)
                    val = val.Substring(0, 13) + "...";
                return $"{Type}('{val}')";
            default:
                return Type.GetDescription();
        }
    }

    public override bool Equals(object obj)
    {
        if (obj == this)
            return true;
        if (obj is not Token other)
            return false;
        return Type == other.Type && string.Equals(Value, other.Value) && Resource.Equals(other.Resource) && Line == other.Line && Column == other.Column && Position == other.Position && string.Equals(Whitespace, other.Whitespace);
    }
    /// <summary>
    /// Null-tolerant static form used by the expression nodes: two nulls are equal, one null is
    /// not, otherwise the instance Equals decides.
    /// </summary>
    public static bool Equals(Token a, Token b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null)
            return false;
        if (b is null)
            return false;
        return a.Equals(b);
    }

    /// <summary>
    /// Resource and the macro link are left out of the hash; leaving fields out still keeps it
    /// consistent with Equals.
    /// </summary>
    public override int GetHashCode() => ((((((int)Type * 397) ^ (Value != null ? Value.GetHashCode() : 0)) * 397 ^ Line) * 397 ^ Column) * 397 ^ Position) * 397 ^ (Whitespace != null ? Whitespace.GetHashCode() : 0);
}
