/*
 * Models a do-until loop with the body, the until keyword and the condition. Any of these may be
 * null when the source is incomplete. EndToken picks the furthest piece present, and equality and
 * hashing cover all three parts plus the base node.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class DoUntilExpression : Expression
{
    public Expression? Conditional { get; }
    public Expression? Body { get; }
    public Token? UntilToken { get; }

    /// <summary>
    /// Pieces are tried from the end of the source backwards. With a body and until keyword but no
    /// condition, the until token ends the node; with only the do keyword, the node's own token
    /// does.
    /// </summary>
    public override Token? EndToken => Conditional?.EndToken ?? UntilToken ?? Body?.EndToken ?? Token;
    
    public DoUntilExpression( Token token, Token? untilToken, Expression? conditional, Expression? body )
	    : base( token )
    {
	    Conditional = conditional;
	    Body        = body;
	    UntilToken  = untilToken;
    }
	
	public DoUntilExpression( DoUntilExpression expression, Expression? conditional, Expression? body )
		: base( expression )
	{
		Conditional = conditional;
		Body        = body;
		// The until token comes from the source node; only the condition and body are replaced.
		UntilToken  = expression.UntilToken;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
			
		if( other is not DoUntilExpression expression )
			return false;
			
		return Equals(Conditional, expression.Conditional) 
		       && Equals(Body, expression.Body)
		       && Token.Equals(UntilToken, expression.UntilToken)
		       && base.NodeEquals( other );
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = base.GetHashCode();
			// Null parts contribute 0, so the hash stays defined for partial loops.
			hashCode = ( hashCode * 397 ) ^ ( Conditional != null ? Conditional.GetHashCode( ) : 0 );
			hashCode = ( hashCode * 397 ) ^ ( Body != null ? Body.GetHashCode( ) : 0 );
			hashCode = ( hashCode * 397 ) ^ ( UntilToken != null ? UntilToken.GetHashCode( ) : 0 );
			return hashCode;
		}
	}
}
