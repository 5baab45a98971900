/*
 * Records a named variable together with the context that owns it and its current type, and
 * optionally the token where it appears. Token-based constructors take the identifier from the
 * token's value, while string-based ones require a non-empty identifier and leave Token null. The
 * copy constructor gives the copy its own GmlType object but shares the token and context. Two
 * variables are equal when both identifier and type match.
 */
using DalroMex.Feather.GML.Lexer;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Compiler
{
    public sealed class GmlVariable
    {
        public ResourceContext Context { get; }
        public string Identifier { get; }
        public Token Token { get; }
        /// <summary>
        /// The hash ignores Type, so changing it never changes the hash code.
        /// </summary>
        public GmlType Type { get; set; }

        public GmlVariable(Token token, GmlType type, ResourceContext context)
        {
            Token = token;
            Identifier = Token.Value;
            Type = type;
            Context = context;
        }

        public GmlVariable(Token token, ResourceContext context) : this(token, GmlType.Undefined, context)
        {
        }

        public GmlVariable(string identifier, GmlType type, ResourceContext context)
        {
            if (string.IsNullOrEmpty(identifier))
                throw new ArgumentException("Identifier cannot be null or blank", nameof(identifier));

            Identifier = identifier;
            Type = type;
            Context = context;
        }

        public GmlVariable(string identifier, ResourceContext context) : this(identifier, eGmlType.Undefined, context)
        {
        }

        /// <summary>
        /// Only Type gets a new object; Token and Context refer to the same objects as the
        /// original.
        /// </summary>
        public GmlVariable(GmlVariable other)
        {
            Token = other.Token;
            Identifier = other.Identifier;
            Type = new GmlType(other.Type);
            Context = other.Context;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj is GmlVariable variable && Equals(variable);
        }

        public override int GetHashCode()
        {
            // Equal variables always share an identifier and therefore a hash; variables with the
            // same name but different types share a hash yet compare unequal.
            return Identifier.GetHashCode();
        }

        public override string ToString()
        {
            return Identifier;
        }

        // probably not the best way to do this...
        private bool Equals(GmlVariable other)
        {
            return other.Identifier == Identifier && other.Type == Type;
        }
    }
}
