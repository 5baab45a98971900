/*
 * Represents a delete statement wrapping the expression being deleted. The second constructor
 * keeps the source node's base data and swaps in a new operand. Equality compares the operands
 * first, then the base data.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class DeleteExpression : Expression
{
	public Expression Expression { get; }
	
	/// <summary>
	/// this. refers to the property, whose name matches the Expression type.
	/// </summary>
	public DeleteExpression( Token token, Expression expression )
		: base( token ) { this.Expression = expression; }

	public DeleteExpression( DeleteExpression expression, Expression delExpression )
		: base( expression ) { this.Expression = delExpression; }

	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if (other is not DeleteExpression expression)
			return false;
		
		return Equals(Expression, expression.Expression)
		       && base.NodeEquals( other );
	}
}
