/*
 * Holds one lexical token: its kind, its text, the whitespace and comments that came before it,
 * the owning resource, and its 1-based line, column and absolute source position. Copy
 * constructors clone a token while swapping the text or, internally, the kind, and they keep the
 * macro link. Equality is by value over every field except MacroReference, so a token produced by
 * macro expansion can equal one written directly at the same spot.
 */
using DalroMex.Feather.Utility;
using System;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Resources;

namespace DalroMex.Feather.GML.Lexer {
    public sealed class Token {
        public TokenType Type { get; }
        /// <summary>
        /// Value and Whitespace are the only settable members; changing either on a token already
        /// stored in a hash set or dictionary changes its hash code.
        /// </summary>
        public string Value { get; set; }
        public ResourceBase Resource { get; }
        public int Line { get; }
        public int Column { get; }
        public int Position { get; }
        /// <summary>
        /// Holds the text skipped before this token, including comments and #region lines, as
        /// collected by the tokenizer.
        /// </summary>
        public string Whitespace { get; set; }
        /// <summary>
        /// Holds the identifier token of the macro use whose expansion produced this token; only
        /// the eight-argument constructor sets it, and the copy constructors carry it over.
        /// </summary>
        public Token MacroReference { get; }

        public Token(TokenType type, string value, string whitespace, ResourceBase resource, int line, int column, int position) {
            Type = type;
            Value = value;
            // A null resource throws ArgumentException rather than ArgumentNullException, and
            // MacroReference stays null.
            Resource = resource ?? throw new ArgumentException("ResourceID cannot be empty", nameof(resource));
            Line = line;
            Column = column;
            Position = position;
            Whitespace = whitespace;
        }

        public Token(Token token) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }
            Type = token.Type;
            Value = token.Value;
            Resource = token.Resource;
            Line = token.Line;
            Column = token.Column;
            Position = token.Position;
            Whitespace = token.Whitespace;
            MacroReference = token.MacroReference;
        }

        /// <summary>
        /// Works like the copy constructor but takes new text, keeping position, whitespace and the
        /// macro link.
        /// </summary>
        public Token(Token token, string value) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }
            Type = token.Type;
            Value = value;
            Resource = token.Resource;
            Line = token.Line;
            Column = token.Column;
            Position = token.Position;
            Whitespace = token.Whitespace;
            MacroReference = token.MacroReference;
        }

        public Token(
            TokenType type,
            string value,
            string whitespace,
            ResourceBase resource,
            int line,
            int column,
            int position,
            Token macroReference
        ) {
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
        /// Re-types a token while keeping its text, position, whitespace and macro link.
        /// </summary>
        internal Token(Token token, TokenType type) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }
            Type = type;
            Value = token.Value;
            Resource = token.Resource;
            Line = token.Line;
            Column = token.Column;
            Position = token.Position;
            Whitespace = token.Whitespace;
            MacroReference = token.MacroReference;
        }

        public override string ToString() {
            switch (Type) {
                case TokenType.Identifier:
                case TokenType.Number:
                case TokenType.String:
                case TokenType.LiteralStringDouble:
                case TokenType.LiteralStringSingle:
                case TokenType.TemplateString:
                case TokenType.TemplateStringPart: {
                        string stringifiedValue = Value;
                        // Long values are cut for display: a 20-character identifier prints as its
                        // first 13 characters plus "...", 16 characters in all, while values of 16
                        // or fewer characters print whole.
                        if (stringifiedValue.Length > 16) {
                            stringifiedValue = stringifiedValue[..13] + "...";
                        }
                        return $"{Type}('{stringifiedValue}')";
                    }
                // Other kinds print the description of their type rather than their text.
                default: return Type.GetDescription();
            }
        }

        public override bool Equals([NotNullWhen(true)] object? obj) {
            if (obj == this) {
                return true;
            } else if (obj is not Token other) {
                return false;
            } else {
                return
                    Type == other.Type &&
                    string.Equals(Value, other.Value) &&
                    Equals(Resource, other.Resource) &&
                    Line == other.Line &&
                    Column == other.Column &&
                    Position == other.Position &&
                    string.Equals(Whitespace, other.Whitespace);
            }
        }

        public static bool Equals(Token a, Token b) {
            // Token defines no == overload, so this is a reference check; two nulls are equal, but
            // one null alone is not.
            if (a == b) {
                return true;
            } else if (a == null || b == null) {
                return false;
            } else {
                return a.Equals(b);
            }
        }

        public override int GetHashCode() {
            // Combines type, text, line, column, position and whitespace; leaving out Resource
            // keeps it consistent with Equals, since equal tokens still hash equal.
            return (((((((int)Type * 397) ^ (Value != null ? Value.GetHashCode() : 0)) * 397) ^ Line) * 397 ^ Column) * 397 ^ Position) * 397 ^ (Whitespace != null ? Whitespace.GetHashCode() : 0);
        }
    }
}
