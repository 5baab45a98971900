/*
 * Represents a bare identifier in the syntax tree. Its name is stored in the node's Token rather
 * than in a field of its own, so reading or renaming goes through that token. Once the types
 * match, equality is settled by the base node comparison.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

[DebuggerDisplay("Identifier '{Value}'")]
public sealed class IdentifierExpression : Expression
{
	/// <summary>
	/// Setting Value rewrites the token's text in place, so anything else holding the same token
	/// sees the new name.
	/// </summary>
	public string Value
	{
		get => Token.Value;
		set => Token.Value = value;
	}

	public IdentifierExpression( Token token )
		: base( token ) { }

	public IdentifierExpression( IdentifierExpression expression )
		: base( expression ) { }
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not IdentifierExpression expression )
			return false;
		
		return base.NodeEquals( expression );
	}
}
