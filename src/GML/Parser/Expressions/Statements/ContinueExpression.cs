/*
 * Represents a continue statement. It holds nothing beyond its token, so two nodes are equal when
 * the other is also a ContinueExpression and the base comparison agrees.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class ContinueExpression : Expression
{
	public ContinueExpression( Token token )
		: base( token ) { }

	public ContinueExpression( ContinueExpression expression )
		: base( expression ) { }
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );
	
    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not ContinueExpression )
			return false;
		
		return base.NodeEquals( other );
	}
}
