/*
 * Formats an exception and each of its inner exceptions in turn as message and stack-trace lines,
 * returning a fixed placeholder for null.
 */
using System;
using System.Text;

namespace DalroMex.Feather.Utility;

public static class ExceptionUtility
{
	public static string GenerateExceptionBlock(Exception ex)
	{
		if (ex == null) {
			return "(null exception)";
		}

		var builder = new StringBuilder();
		var subEx   = ex;
		do {
			builder.AppendLine("Message: " + subEx.Message);
			builder.AppendLine("Stack Trace:");
			builder.AppendLine(subEx.StackTrace);
			subEx = subEx.InnerException;
		} while (subEx != null);
		return builder.ToString();
	}
}
