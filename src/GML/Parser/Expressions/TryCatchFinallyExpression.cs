/*
 * Models a try statement with optional catch and finally parts. It holds the try body, the catch
 * keyword, the name bound to the caught value, the catch body, and the finally keyword and body.
 * The node's own token is the try keyword. EndToken picks the last piece present, and equality
 * compares the three bodies, the three optional tokens and the base data.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class TryCatchFinallyExpression : Expression
{
    /// <summary>
    /// new hides an inherited TryToken; here it returns the node's own Token.
    /// </summary>
    public new Token TryToken => Token;
    public Expression? Try { get; }
    public Token? CatchToken { get; }
    public Token? CatchCaptureToken { get; }
    public string? CatchCapture => CatchCaptureToken?.Value;
    public Expression? Catch { get; }
    public Token? FinallyToken { get; }
    public Expression? Finally { get; }

    /// <summary>
    /// After the base right brace, pieces are tried from the end backwards. With a try body and a
    /// catch capture but no catch body, the capture token ends the node; with nothing after try,
    /// TryToken does.
    /// </summary>
    public override Token EndToken => RightBraceToken
                                      ?? Finally?.EndToken
                                      ?? FinallyToken
                                      ?? Catch?.EndToken
                                      ?? CatchCaptureToken
                                      ?? Try?.EndToken
                                      ?? TryToken;
    
    public TryCatchFinallyExpression( Token token, Expression? @try, Token? catchToken, Token? catchCaptureToken,
                                      Expression? @catch, Token? finallyToken, Expression? @finally )
	    : base( token )
    {
	    Try                 = @try;
	    CatchToken          = catchToken;
	    CatchCaptureToken   = catchCaptureToken;
	    Catch               = @catch;
	    FinallyToken        = finallyToken;
	    Finally             = @finally;
    }
	
	/// <summary>
	/// Takes any expression as the source of base data. Every other part comes from the arguments,
	/// not from the source.
	/// </summary>
	public TryCatchFinallyExpression( Expression expression, Expression? @try, Token? catchToken, Token? catchCaptureToken,
	                                  Expression? @catch, Token? finallyToken, Expression? @finally )
		: base( expression )
	{
		Try                 = @try;
		CatchToken          = catchToken;
		CatchCaptureToken   = catchCaptureToken;
		Catch               = @catch;
		FinallyToken        = finallyToken;
		Finally             = @finally;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

		if( other is not TryCatchFinallyExpression expression )
			return false;
		
		// Bodies are compared first, then the catch, capture and finally tokens, and the base data
		// last.
		return Equals( Try, expression.Try )
		       && Equals( Catch, expression.Catch )
		       && Equals( Finally, expression.Finally )
		       && Token.Equals(CatchToken, expression.CatchToken)
		       && Token.Equals(CatchCaptureToken, expression.CatchCaptureToken)
		       && Token.Equals(FinallyToken, expression.FinallyToken)
		       && base.NodeEquals( other );
	}
}
