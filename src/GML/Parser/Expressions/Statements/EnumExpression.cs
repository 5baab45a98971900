/*
 * Represents an enum declaration: a name token and an ordered list of members, each with an
 * optional initializer and trailing comma. The name is read and written through its token, and the
 * span ends at the right brace held by the base node. Equality and hashing walk the member list in
 * order, then the name, then the base data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class EnumExpression : Expression
{
    /// <summary>
    /// Setting Name rewrites the token's text in place. The copy constructor reuses the same
    /// NameToken, so a rename through one node shows in the other.
    /// </summary>
    public string Name {
        get => NameToken.Value;
        set => NameToken.Value = value;
    }
    
    public IReadOnlyList<Declaration> Declarations { get; }
    
    public Token NameToken { get; }
    
    public override Token StartToken => Token;
    public override Token EndToken => RightBraceToken;
    
    public EnumExpression( Token token, Token nameToken, IReadOnlyList<Declaration> declarations )
	    : base( token )
    {
	    NameToken    = nameToken;
        Declarations = declarations;
    }
	
	/// <summary>
	/// Keeps the source's base data and name token and replaces only the member list.
	/// </summary>
	public EnumExpression( EnumExpression expression, IReadOnlyList<Declaration> declarations )
		: base( expression )
	{
		Declarations = declarations;
        NameToken    = expression.NameToken;
    }

    [DebuggerStepThrough]
    public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if( other is not EnumExpression expression )
			return false;
		
		return CollectionEquals( Declarations, expression.Declarations )
		       && Token.Equals(NameToken, expression.NameToken)
		       && base.NodeEquals( other );
	}
	
	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = base.GetHashCode();

			// Members are folded in order, so reordered members hash differently. Declarations
			// must be non-null here.
			for( int i = 0; i < Declarations.Count; i++ )
			{
				Declaration item = Declarations[i];
				hashCode = ( hashCode * 397 ) ^ item.GetHashCode();
			}
            
            hashCode = ( hashCode * 397 ) ^ NameToken.GetHashCode( );
			return hashCode;
		}
	}
	
	/// <summary>
	/// One enum member: its identifier token, an optional assign token and initializer, and an
	/// optional trailing comma.
	/// </summary>
	public sealed class Declaration
	{
        public Token IdentifierToken { get; }
        /// <summary>
        /// Reading tolerates a null token and returns null; writing assumes the token exists and
        /// changes its text in place.
        /// </summary>
        public string? Identifier {
            get => IdentifierToken?.Value;
            set => IdentifierToken.Value = value;
        }

		public Token? AssignToken { get; }
		public Expression? Initializer { get; }
		public Token? CommaToken { get; }

		public Declaration( Token identifierToken, Token? assignToken, Expression? initializer, Token? commaToken )
		{
			IdentifierToken     = identifierToken;
			AssignToken         = assignToken;
			Initializer         = initializer;
			CommaToken          = commaToken;
		}

		public override bool Equals( object? obj )
		{
			if( ReferenceEquals( this, obj ) )
				return true;

			// Two members match only when all four parts match, with the initializers compared
			// through Equals.
			return obj is Declaration declaration 
			       && Token.Equals(IdentifierToken, declaration.IdentifierToken)
			       && Token.Equals(AssignToken, declaration.AssignToken)
			       && Equals(Initializer, declaration.Initializer)
			       && Token.Equals(CommaToken, declaration.CommaToken);
		}

        /// <summary>
        /// HashCode.Combine mixes the same four parts that Equals compares, so equal members hash
        /// alike. The value differs between process runs.
        /// </summary>
        public override int GetHashCode()
	        => System.HashCode.Combine( IdentifierToken, AssignToken, Initializer, CommaToken );
	}
}
