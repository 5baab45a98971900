/*
 * Turns an exception and each of its inner exceptions, outermost first, into text with its message
 * and stack trace; a null exception gives a fixed placeholder.
 */
using System;
using System.Text;

namespace DalroMex.Feather.Utility;

public static class ExceptionUtility
{
	// http://stackoverflow.com/a/1426611/544947
	public static string GenerateExceptionBlock ( Exception ex )
	{
		if ( ex == null )
		{
			return "(null exception)";
		}

		var builder = new StringBuilder();

		var e = ex;
		do
		{
			builder.AppendLine( "Message: " + e.Message );
			builder.AppendLine( "Stack Trace:" );
			builder.AppendLine( e.StackTrace );
			e = e.InnerException;
		}
		while ( e != null );

		return builder.ToString();
	}
}
