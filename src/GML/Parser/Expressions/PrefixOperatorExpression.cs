/*
 * Models an operator that precedes its operand, keeping the operator kind and the operand
 * expression. The second constructor rebuilds the node around a new operand while taking the
 * operator and base data from the source node. Hashing folds the base hash, the operator and the
 * operand.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class PrefixOperatorExpression : Expression
{
    public TokenType Operation { get; }
    public Expression Right { get; }

    public PrefixOperatorExpression( Token token, TokenType operation, Expression right )
	    : base( token )
    {
	    Operation = operation;
	    Right     = right;
    }
	
	/// <summary>
	/// The result shares the source's base data and operator; only the operand is replaced.
	/// </summary>
	public PrefixOperatorExpression( PrefixOperatorExpression expression, Expression right )
		: base( expression )
	{
		Right        = right;
		Operation   = expression.Operation;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if( other is not PrefixOperatorExpression expression )
			return false;
		
		return Equals( Right, expression.Right )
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
	        hashCode = ( hashCode * 397 ) ^ ( Right != null ? Right.GetHashCode( ) : 0 );
	        return hashCode;
        }
	}
}
