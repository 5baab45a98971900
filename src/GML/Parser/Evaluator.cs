/*
 * Folds literal expressions into constant values so callers can decide some conditions without
 * running the code. Each helper returns a nullable result: a definite answer when the expression
 * is a literal or a built-in identifier it recognises, and null when the value can't be known
 * statically. ExpectArguments combines these helpers to check a call's leading arguments against
 * ArgSpec patterns, stopping at the first argument that is unknown (null) or that doesn't match
 * (false).
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser;

internal static class Evaluator
{
	public static bool? EvaluateBool(this Expression expression)
	{
		// A boolean literal whose token carries a macro reference fails every check below and
		// yields null.
		if (expression is BooleanExpression bexpr && (bexpr.Token is null || bexpr.Token.MacroReference is null))
		{
			return bexpr.Value;
		}

		if (expression is NumberExpression numExpr && (numExpr.Token is null || numExpr.Token.MacroReference is null))
		{
			// Numbers are truthy only above 0.5: 0.5 gives false, 0.6 gives true, and any negative
			// value gives false.
			return numExpr.Value > 0.5;
		}

		if (expression is StringExpression strExpr && (strExpr.Token is null || strExpr.Token.MacroReference is null))
		{
			// Every plain string literal counts as false, whatever its text.
			return false;
		}

		// Can't really evaluate at least that easily...

		return null;
	}

	public static double? EvaluateNumber(this Expression expression)
	{
		// Unlike EvaluateBool, macro references are not checked here: true maps to 1 and false to
		// 0.
		if (expression is BooleanExpression bexpr)
		{
			return bexpr.Value ? 1 : 0;
		}

		if (expression is NumberExpression numExpr)
		{
			return numExpr.Value;
		}

		return null;
	}

	/// <summary>
	/// Returns true only for a built-in identifier spelled exactly like expects. A non-built-in
	/// identifier falls through to null, and a literal can never be a built-in, so it gives false.
	/// </summary>
	public static bool? EvaluatesToBuiltin(this Expression expression, string expects)
	{
		if (expression is IdentifierExpression ident)
		{
			var str = ident.Value;
			if (LanguageSpec.Spec.IsBuiltInIdentifier(str))
			{
				return str == expects;
			}
		}

		if (expression is NumberExpression or StringExpression or BooleanExpression)
		{
			return false;
		}

		return null;
	}

	/// <summary>
	/// Only the built-ins "undefined" and "pointer_null" give true. Other identifiers, built-in or
	/// not, give null rather than false.
	/// </summary>
	public static bool? EvaluatesToNullable(this Expression expression)
	{
		if (expression is IdentifierExpression ident)
		{
			var str = ident.Value;
			if (LanguageSpec.Spec.IsBuiltInIdentifier(str))
			{
				if (str == "undefined" || str == "pointer_null")
				{
					return true;
				}
			}
		}

		if (expression is NumberExpression or StringExpression or BooleanExpression)
		{
			return false;
		}

		return null;
	}

	/// <summary>
	/// A tagged value: only the field that matches type is meaningful.
	/// </summary>
	public struct ArgSpec
	{
		internal SpecType type;
		internal string? str;
		internal double number;
		internal bool boolean;

		/// <summary>
		/// With constant set, the argument must be a built-in identifier with this name. Otherwise
		/// it must be a string literal with this text.
		/// </summary>
		public ArgSpec(string ident, bool constant = false)
		{
			type = constant ? SpecType.CONSTANT : SpecType.STRING;
			str = ident;
			number = 0;
			boolean = false;
		}

		public ArgSpec(double n)
		{
			type = SpecType.NUMBER;
			str = null;
			number = n;
			boolean = false;
		}

		public ArgSpec(bool b)
		{
			type = SpecType.BOOL;
			str = null;
			number = 0;
			boolean = b;
		}

		internal enum SpecType
		{
			CONSTANT,
			NUMBER,
			BOOL,
			STRING,
		}
	}

	/// <summary>
	/// Extra arguments beyond the expected ones are ignored. Fewer arguments give false, and an
	/// empty expects gives true.
	/// </summary>
	public static bool? ExpectArguments(this CallExpression expression, params ArgSpec[] expects)
	{
		var args = expression.Arguments;
		var expectLen = expects.Length;
		var argLen = args.Count;
		if (argLen < expectLen)
		{
			return false;
		}

		for (int i = 0; i < expectLen; i++)
		{
			var arg = args[i];
			var expect = expects[i];

			var didComply = false;
			switch (expect.type)
			{
				case ArgSpec.SpecType.CONSTANT:
					{
						var result = EvaluatesToBuiltin(arg, expect.str!);
						if (result is null) return null;
						didComply = result.Value;
					}
					break;
				case ArgSpec.SpecType.NUMBER:
					{
						var result = EvaluateNumber(arg);
						if (result is null) return null;
						// For example, an expected 1 matches 1.00005 but not 1.001.
						didComply = Math.Abs(result.Value - expect.number) < STRICT_EPSILON;
					}
					break;
				case ArgSpec.SpecType.BOOL:
					{
						var result = EvaluateBool(arg);
						if (result is null) return null;
						// This goes through EvaluateBool, so a number argument of 0.7 matches
						// true.
						didComply = result == expect.boolean;
					}
					break;
				case ArgSpec.SpecType.STRING:
					{
						// A plain string literal is compared by its text, other literals never match,
						// and anything else is unknown.
						if (arg is NumberExpression or BooleanExpression) return false;
						if (arg is not StringExpression { IsTemplate: false } str) return null;
						didComply = str.Value == expect.str;
					}
					break;
			}

			if (!didComply)
			{
				return false;
			}
		}

		return true;
	}

	private const double STRICT_EPSILON = 0.0001d;
}
