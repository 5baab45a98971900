/*
 * Prefix parselet that turns a number token into a NumberExpression. It strips a hex prefix ($, #,
 * 0x) or a binary one (0b) and removes underscores, then parses what remains. On failure it adds a
 * GM1100 error and yields zero.
 */
using System.Globalization;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class NumberParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			string value = token.Value;
			
			bool hex = false;
			bool bin = false;
			bool css = false;
			
			// Hex numerals
			if (value.Length > 0 && value[0] == '$')
			{
				value = token.Value.Substring(1);
				hex = true;
			}
			else if (value.Length > 0 && value[0] == '#')
			{
				value = token.Value.Substring(1);
				hex = true;
				css = true;
				
				// The six-digit check counts underscores, since they are removed only afterwards.
				// Parsing goes on after this error.
				if (value.Length != 6)
				{
					parser.LintMessages.Add(LintType.Error, token, "GM1100", "CSS Colour must have 6 digits.");
				}
			}
			else if (value.Length > 1 && value[0] == '0' && value[1] == 'x')
			{
				value = token.Value.Substring(2);
				hex = true;
			}
			else if (value.Length > 1 && value[0] == '0' && value[1] == 'b')
			{
				value = token.Value.Substring(2);
				bin = true;
			}
			
			if (value.IndexOf('_') != -1)
			{
				value = value.Replace("_", "");
			}

			if (hex)
			{
				// For #FF8000, Convert gives 0xFF8000, and the byte swap below turns it into
				// 0x0080FF.
				if (TryParse(value, 16, out long hexResult))
				{
					// CSS colours are written RRGGBB but stored as BBGGRR.
					if (css)
						hexResult = ((hexResult & 0xFF) << 16) | (hexResult & 0xFF00) | ((hexResult >> 16) & 0xFF);
					return new NumberExpression(token, hexResult);
				}
			}
			else if (bin)
			{
				if (TryParse(value, 2, out long binResult))
					return new NumberExpression(token, binResult);
			}
			else
			{
				// Only a leading sign and a decimal point are allowed, read with the invariant
				// culture, so 1e5 and 1,000 fail.
				if (double.TryParse(
					    value,
					    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
					    CultureInfo.InvariantCulture,
					    out double result
				    ))
					return new NumberExpression(token, result);
			}

			parser.LintMessages.Add(LintType.Error, token, "GM1100", "Invalid number.");
			return new NumberExpression(token, 0d);
		}

		/// <summary>
		/// Wraps Convert.ToInt64 and turns any exception, such as a bad digit or overflow, into
		/// false with result 0.
		/// </summary>
		private static bool TryParse(string value, int fromBase, out long result)
		{
			try
			{
				result = System.Convert.ToInt64(value, fromBase);
				return true;
			}
			catch
			{
				result = 0L;
				return false;
			}
		}
	}
}
