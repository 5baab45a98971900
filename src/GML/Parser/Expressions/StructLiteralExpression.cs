/*
 * Represents a struct literal as an ordered list of key/value definitions, each keeping its key,
 * colon, value and comma tokens. Equality and hashing walk the definitions in order, and each
 * definition compares its own tokens and value. The node's span ends at the right brace held by
 * the base.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class StructLiteralExpression : Expression
{
	public IReadOnlyList<Definition> Definitions { get; }
	public override Token EndToken => RightBraceToken;

	public StructLiteralExpression( Token            token, IReadOnlyList<Definition> definitions )
		: base( token ) { Definitions = definitions; }
	
	/// <summary>
	/// Accepts any expression as the source of base data, not only another struct literal.
	/// </summary>
	public StructLiteralExpression( Expression expression, IReadOnlyList<Definition> definitions )
		: base( expression ) { Definitions = definitions; }

	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if( other is not StructLiteralExpression expression )
			return false;
		
		return CollectionEquals( Definitions, expression.Definitions )
		       && base.NodeEquals( other );
	}
	
	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = base.GetHashCode();

			// Definitions are folded in order, so the same entries in another order hash
			// differently.
			for( int i = 0; i < Definitions.Count; i++ )
			{
				Definition item = Definitions[i];
				hashCode = ( hashCode * 397 ) ^ item.GetHashCode();
			}
			
			return hashCode;
		}
	}
	
	public sealed class Definition
	{
		/// <summary>
		/// Reading returns null when KeyToken is null. Writing changes the token itself, so every
		/// holder of that token sees the new key.
		/// </summary>
		public string Key
		{
			get => KeyToken?.Value;
			set => KeyToken!.Value = value;
		}
		public Token KeyToken { get; }
		public Token? Colon { get; }
		public Expression Value { get; }
		public Token? Comma { get; }
		/// <summary>
		/// For a nameof(...) key, the tokens as written (nameof, the parentheses and what they
		/// enclose); KeyToken is then a made-up string token and is not printed. Null otherwise.
		/// </summary>
		public IReadOnlyList<Token>? NameOfTokens { get; init; }
		
		public Definition( Token key, Token? colon, Expression value, Token? comma )
		{
			KeyToken  = key;
			Colon     = colon;
			Value     = value;
			Comma     = comma;
		}

		public override bool Equals( object? obj )
		{
            if ( ReferenceEquals( this, obj ) )
                return true;

            // Matching requires the same key, colon and comma tokens and an equal value.
            return obj is Definition definition
		           && Token.Equals(KeyToken, definition.KeyToken)
		           && Token.Equals(Colon, definition.Colon)
		           && Equals(Value, definition.Value)
		           && Token.Equals(Comma, definition.Comma);
		}

		/// <summary>
		/// Only the key and value feed the hash, a subset of what Equals compares, so equal
		/// definitions still hash alike. For key k and value v the hash is (hash(k) * 397) ^
		/// hash(v), and a null part counts as 0.
		/// </summary>
		public override int GetHashCode()
			=> (( KeyToken != null
			      ? KeyToken.GetHashCode()
			      : 0 ) * 397)
			   ^ ( Value != null
				       ? Value.GetHashCode()
				       : 0 );
	}
}
