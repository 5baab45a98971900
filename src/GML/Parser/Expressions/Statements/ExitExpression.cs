/*
 * Represents an exit statement. It has no data beyond its token, so equality only requires the
 * other node to be an ExitExpression and the base comparison to agree.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class ExitExpression : Expression
{
	public ExitExpression( Token token )
		: base( token ) { }

	public ExitExpression( ExitExpression expression )
		: base( expression ) { }
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not ExitExpression )
			return false;
		
		return base.NodeEquals( other );
	}
}
