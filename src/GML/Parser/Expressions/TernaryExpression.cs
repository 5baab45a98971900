/*
 * Models a conditional expression cond ? a : b. All three parts and the colon token are optional,
 * so partial parser input can still form a node. Its span runs from the start of the condition to
 * the end of the else branch. Equality and hashing cover the three parts, the colon and the base
 * data.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class TernaryExpression : Expression
{
    public Expression? Conditional { get; }
    public Expression? Then { get; }
    public Expression? Else { get; }
    public Token? ColonToken { get; }

    /// <summary>
    /// Starts where the condition starts, so a compound condition is covered whole.
    /// </summary>
    public override Token StartToken => Conditional == null ? Token : Conditional.StartToken;
    /// <summary>
    /// With no else branch this is null; unlike StartToken, it does not fall back to Token.
    /// </summary>
    public override Token? EndToken => Else?.EndToken;

    /// <summary>
    /// Argument order: the colon token comes before the condition, followed by the then and else
    /// branches.
    /// </summary>
    public TernaryExpression( Token        token, Token? colonToken, Expression? conditional, Expression?       thenExpression, Expression? elseExpression )
	    : base( token )
    {
	    Conditional     = conditional;
	    Then            = thenExpression;
	    Else            = elseExpression;
	    ColonToken      = colonToken;
    }
	
	public TernaryExpression( TernaryExpression expression, Expression? conditional, Expression? then, Expression? @else )
		: base( expression )
	{
		Conditional     = conditional;
		Then            = then;
		Else            = @else;
		// Only the colon token comes from the source node; the three parts come from the
		// arguments.
		ColonToken      = expression.ColonToken;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

		if( other is not TernaryExpression expression )
			return false;
		
		return Equals( Conditional, expression.Conditional )
		       && Equals( Then, expression.Then )
		       && Equals( Else, expression.Else )
		       && Token.Equals(ColonToken, expression.ColonToken)
		       && base.NodeEquals( other );
	}

	public override int GetHashCode()
	{
        unchecked
        {
	        int hashCode = base.GetHashCode();
            // Each missing part contributes 0, and unchecked lets the multiplications by 397 wrap.
            hashCode = ( hashCode * 397 ) ^ ( Conditional != null ? Conditional.GetHashCode( ) : 0 );
	        hashCode = ( hashCode * 397 ) ^ ( Then != null ? Then.GetHashCode( ) : 0 );
	        hashCode = ( hashCode * 397 ) ^ ( Else != null ? Else.GetHashCode( ) : 0 );
	        hashCode = ( hashCode * 397 ) ^ ( ColonToken != null ? ColonToken.GetHashCode( ) : 0 );
	        return hashCode;
        }
	}
}
