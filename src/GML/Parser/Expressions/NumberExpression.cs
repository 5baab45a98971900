/*
 * Holds a numeric literal as its parsed double, next to the token it came from. The copy
 * constructor carries the value over, and equality needs both an equal number and equal base node
 * data.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

[DebuggerDisplay("Number '{Value}'")]
public sealed class NumberExpression : Expression
{
	public double Value { get; }

	public NumberExpression( Token token, double value )
		: base( token ) { Value = value; }

	public NumberExpression( NumberExpression expression )
		: base( expression ) { Value = expression.Value; }
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not NumberExpression number )
			return false;
		
		// Distinct doubles always differ by at least double.Epsilon, so this passes only for equal
		// values. NaN never matches, and neither do two equal infinities, because their difference
		// is NaN.
		return Math.Abs( Value - number.Value ) < double.Epsilon
		       && base.NodeEquals( other );
	}
}
