/*
 * Represents a break statement. It carries no data beyond its token, so equality only checks that
 * the other node is also a BreakExpression and then defers to the base comparison.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class BreakExpression : Expression
{
	public BreakExpression( Token token )
		: base( token ) { }

	public BreakExpression( BreakExpression expression )
		: base( expression ) { }
	
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not BreakExpression )
			return false;
		
		return base.NodeEquals( other );
	}
}
