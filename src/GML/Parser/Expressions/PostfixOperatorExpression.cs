/*
 * Models an operator that follows its operand, keeping the operator kind and the operand
 * expression. The second constructor rebuilds the node around a new operand while taking the
 * operator and base data from the source node. Hashing folds the base hash, the operator and the
 * operand.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class PostfixOperatorExpression : Expression
{
    public TokenType Operation { get; }
    public Expression Left { get; }

    public PostfixOperatorExpression( Token token, TokenType operation, Expression left )
	    : base( token )
    {
	    Operation = operation;
	    Left      = left;
    }
	
	/// <summary>
	/// The result shares the source's base data and operator; only the operand is replaced.
	/// </summary>
	public PostfixOperatorExpression( PostfixOperatorExpression expression, Expression left )
		: base( expression )
	{
		Left        = left;
		Operation   = expression.Operation;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if( other is not PostfixOperatorExpression expression )
			return false;
		
		return Equals( Left, expression.Left )
		       && base.NodeEquals( other );
	}
	
	public override int GetHashCode()
	{
        unchecked
        {
	        // Starts from the base hash and folds in each part with multiply-by-397 and XOR. A
	        // null operand counts as 0, and unchecked lets the multiplication wrap instead of
	        // throwing.
	        int hashCode = base.GetHashCode();
            hashCode = ( hashCode * 397 ) ^ Operation.GetHashCode( );
	        hashCode = ( hashCode * 397 ) ^ ( Left != null ? Left.GetHashCode( ) : 0 );
	        return hashCode;
        }
	}
}
