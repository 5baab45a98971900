/*
 * Folds constant expressions into a single number by evaluating them on a private operand stack.
 * Each Visit method shown pushes one Operand and returns 1 when its subtree is constant.
 * Non-constant operands make binary and call expressions throw NotOptimizableException, while an
 * unsupported operator or an unmatched call returns 0 without pushing. Calls are evaluated by
 * reflection against OptimizeFunctions, whose methods the static constructor indexes by name with
 * leading underscores removed. From runs a fresh optimizer and swaps in a NumberExpression only
 * when exactly one real operand remains; any exception leaves the expression unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace Feather.Logic.Utility
{
	public sealed class TreeOptimizer : ContextualVisitor
	{
		/// <summary>
		/// Static counterparts of script functions, matched by method name and argument count.
		/// Arguments reach MethodInfo.Invoke unconverted, as double for reals and string for
		/// strings, so the parameter types must fit what was pushed.
		/// </summary>
		public class OptimizeFunctions
		{
			/// <summary>
			/// Decodes the first UTF-8 code point from its lead byte: four bytes when the top bits
			/// are 11110, three when bit 0x20 is set, otherwise two. Example: "é" encodes as C3 A9;
			/// 0xC3 &amp; 0x20 is 0, so (0x03 &lt;&lt; 6) | 0x29 = 233. An empty string throws on
			/// bytes[0].
			/// </summary>
			public static double ord(string value)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(value);
				byte firstByte = bytes[0];
				int unicodeValue = firstByte;
				if ((firstByte & 0x80) != 0)
				{
					if ((firstByte & 0xF8) == 0xF0)
					{
						unicodeValue = (bytes[0] & 0x07) << 18;
						unicodeValue |= (bytes[1] & 0x3F) << 12;
						unicodeValue |= (bytes[2] & 0x3F) << 6;
						unicodeValue |= (bytes[3] & 0x3F);
					}
					else if ((unicodeValue & 0x20) != 0)
					{
						unicodeValue = ((bytes[0] & 0x0F) << 12) | ((bytes[1] & 0x3F) << 6) | (bytes[2] & 0x3F);
					}
					else
					{
						unicodeValue = (firstByte & 0x1F) << 6 | bytes[1] & 0x3F;
					}
				}

				return unicodeValue;
			}

			public static string chr(double value)
			{
				// Negative input becomes 0, and the cast truncates fractions. Values that
				// ConvertFromUtf32 rejects, such as surrogates or values above 0x10FFFF, give "X".
				if (value < 0) value = 0;

				try
				{
					return char.ConvertFromUtf32((int)value);
				}
				catch (ArgumentOutOfRangeException)
				{
					return "X";
				}
			}

			public static double int64(double value)
			{
				return (long)value;
			}
			public static double real(string value)
			{
				return double.Parse(value, CultureInfo.InvariantCulture);
			}
			public static double is_method(double value)
			{
				return 0;
			}
			public static string nameof(object value)
			{
				return "";
			}
			public static string variable_get_hash(object value)
			{
				return "";
			}
			public static string os_get_config()
			{
				return "";
			}
			/// <summary>
			/// Maps each listed type code to a byte size; any other value gives -1.
			/// </summary>
			public static double buffer_sizeof(double value)
			{
				int size = -1;

				// @formatter:off
				switch (value)
				{
					case 0x01: case 0x02: case 0x0A: size = 1; break;
					case 0x03: case 0x04: case 0x07: size = 2; break;
					case 0x05: case 0x06: case 0x08: size = 4; break;
					case 0x09: case 0x0C: size = 8; break;
				}
				// @formatter:on

				return size;
			}

			/// <summary>
			/// Puts red in the low byte, green in the next byte and blue above them: (255, 0, 128)
			/// gives 255 + 128 * 65536 = 8388863. Components are not clamped, so a value over 255
			/// carries into the next byte.
			/// </summary>
			public static double make_colour_rgb(double _red, double _green, double _blue)
			{
				return (_red + (_green * 256) + (_blue * (256 * 256)));
			}
			public static double make_color_rgb(double _red, double _green, double _blue)
			{
				return make_colour_rgb(_red, _green, _blue);
			}
			public static string string_lower(string _tolower)
			{
				return _tolower.ToLowerInvariant();
			}
			public static string string_upper(string _toUpper)
			{
				return _toUpper.ToUpperInvariant();
			}
			public static double sin(double _v)
			{
				return Math.Sin(_v);
			}
			public static double cos(double _v)
			{
				return Math.Cos(_v);
			}
			public static double tan(double _v)
			{
				return Math.Tan(_v);
			}
			public static double arcsin(double _v)
			{
				return Math.Asin(_v);
			}
			public static double arccos(double _v)
			{
				return Math.Acos(_v);
			}
			public static double arctan(double _v)
			{
				return Math.Atan(_v);
			}
			public static double arctan2(double _v, double _v1)
			{
				return Math.Atan2(_v, _v1);
			}
			public static double dsin(double _v)
			{
				return Math.Sin(degtorad(_v));
			}
			public static double dcos(double _v)
			{
				return Math.Cos(degtorad(_v));
			}
			public static double dtan(double _v)
			{
				return Math.Tan(degtorad(_v));
			}
			public static double darcsin(double _v)
			{
				return radtodeg(Math.Asin(_v));
			}
			public static double darccos(double _v)
			{
				return radtodeg(Math.Acos(_v));
			}
			public static double darctan(double _v)
			{
				return radtodeg(Math.Atan(_v));
			}
			public static double darctan2(double _v, double _v1)
			{
				return radtodeg(Math.Atan2(_v, _v1));
			}
			public static double ceil(double _v)
			{
				return Math.Ceiling(_v);
			}
			public static double floor(double _v)
			{
				return Math.Floor(_v);
			}
			public static double round(double _v)
			{
				return Math.Round(_v);
			}
			public static double degtorad(double _v)
			{
				return (Math.PI * _v) / 180.0;
			}
			public static double radtodeg(double _v)
			{
				return (180.0 * _v) / Math.PI;
			}
			public static double abs(double _v)
			{
				return Math.Abs(_v);
			}
			public static double sign(double _v)
			{
				// Zero maps to 0 and positives to 1; negatives and NaN fail the first test and
				// give -1.
				return (_v >= 0) ? (_v == 0) ? 0 : 1 : -1;
			}
			public static double frac(double _v)
			{
				// Keeps the sign of the input: frac(-2.75) = -2.75 - (-2) = -0.75.
				return _v - (long)_v;
			}
			public static double sqr(double _v)
			{
				return _v * _v;
			}
			public static double exp(double _v)
			{
				return Math.Exp(_v);
			}
			public static double ln(double _v)
			{
				return Math.Log(_v);
			}
			public static double log2(double _v)
			{
				return Math.Log(_v) / Math.Log(2);
			}
			public static double log10(double _v)
			{
				return Math.Log10(_v);
			}
			public static double power(double _arg0, double _arg1)
			{
				return Math.Pow(_arg0, _arg1);
			}
			/// <summary>
			/// The base comes first: logn(2, 8) = ln 8 / ln 2 = 3.
			/// </summary>
			public static double logn(double _arg0, double _arg1)
			{
				return Math.Log(_arg1) / Math.Log(_arg0);
			}
			public static double colour_get_red(double _v)
			{
				// The cast truncates, then the mask takes the byte that make_colour_rgb filled
				// with red.
				return ((int)_v & 0xFF);
			}
			public static double colour_get_green(double _v)
			{
				return (((int)_v >> 8) & 0xFF);
			}
			public static double colour_get_blue(double _v)
			{
				return (((int)_v >> 16) & 0xFF);
			}
			public static double color_get_red(double _v)
			{
				return colour_get_red(_v);
			}
			public static double color_get_green(double _v)
			{
				return colour_get_green(_v);
			}
			public static double color_get_blue(double _v)
			{
				return colour_get_blue(_v);
			}
			public static string string_concat(params string[] _args)
			{
				StringBuilder stringBuilder = new StringBuilder();
				foreach (string arg in _args)
				{
					stringBuilder.Append(arg);
				}
				return stringBuilder.ToString();
			}
			/// <summary>
			/// The first argument is the separator, placed between the others: ("-", "a", "b")
			/// gives "a-b"; the separator alone gives "".
			/// </summary>
			public static string string_join(params string[] _args)
			{
				StringBuilder stringBuilder = new StringBuilder();
				string joinStr = _args[0];
				for (int i = 1; i < _args.Length; i++)
				{
					if (i != 1) stringBuilder.Append(joinStr);
					stringBuilder.Append(_args[i]);
				}
				return stringBuilder.ToString();
			}
			/// <summary>
			/// Registered as "string" because the static constructor strips leading underscores.
			/// With two or more arguments, the first is a .NET composite format whose {0}, {1}
			/// placeholders take the rest.
			/// </summary>
			public static string _string(params string[] _args)
			{
				if (_args.Length == 1)
				{
					return _args[0];
				}
				if (_args.Length >= 2)
				{
					string format = _args[0];
					object[] formatArgs = _args.Skip(1).ToArray();
					return string.Format(format, formatArgs);
				}

				return string.Empty;
			}
			public static double min(params double[] _args)
			{
				// Needs at least one argument, since _args[0] is read unconditionally; the same
				// holds for max and mean.
				double minVal = _args[0];
				for (int i = 1; i < _args.Length; i++)
				{
					minVal = Math.Min(minVal, _args[i]);
				}
				return minVal;
			}
			public static double max(params double[] _args)
			{
				double maxVal = _args[0];
				for (int i = 1; i < _args.Length; i++)
				{
					maxVal = Math.Max(maxVal, _args[i]);
				}
				return maxVal;
			}
			public static double mean(params double[] _args)
			{
				double sum = _args[0];
				for (int i = 1; i < _args.Length; i++) sum += _args[i];
				sum /= (double)_args.Length;
				return sum;
			}
			public static double median(params double[] _args)
			{
				// Sorts the argument array in place; an even count returns the upper middle value:
				// (1, 2, 3, 4) gives index 2, which is 3.
				Array.Sort(_args);
				return _args[_args.Length / 2];
			}
			public static double clamp(double _v, double _a, double _b)
			{
				// The lower bound is tested first, so when _a exceeds _b the result is _b.
				if (_v < _a) _v = _a;
				if (_v > _b) _v = _b;
				return _v;
			}
			public static double lerp(double _b, double _e, double _a)
			{
				return _b + (_e - _b) * _a;
			}
			public static double angle_difference(double _a, double _b)
			{
				// Result lies in [-180, 180), because adding 540 keeps the value positive for C#'s
				// sign-keeping %. Example (10, 350): -340 % 360 = -340, + 540 = 200, % 360 = 200,
				// - 180 = 20.
				return (((_a - _b) % 360.0 + 540) % 360.0) - 180;
			}
			public static string ansi_char(double _n)
			{
				byte[] bytes = { (byte)_n };
				// ASCII decoding turns bytes above 127 into '?'.
				return Encoding.ASCII.GetString(bytes);
			}
			public static double colour_get_hue(double _col)
			{
				// Hue, saturation and value all come back scaled to 0-255 by Color_RGBToHSV.
				Color_RGBToHSV((int)_col, out double h, out _, out _);
				return h;
			}
			public static double colour_get_saturation(double _col)
			{
				Color_RGBToHSV((int)_col, out _, out double s, out _);
				return s;
			}
			public static double colour_get_value(double _col)
			{
				Color_RGBToHSV((int)_col, out _, out _, out double v);
				return v;
			}
			public static double color_get_hue(double _col) => colour_get_hue(_col);
			public static double color_get_saturation(double _col) => colour_get_saturation(_col);
			public static double color_get_value(double _col) => colour_get_value(_col);
			public static double dot_product(double x1, double y1, double x2, double y2)
			{
				return x1*x2 + y1*y2;
			}
			public static double dot_product_3d(double x1, double y1, double z1, double x2, double y2, double z2)
			{
				return x1*x2 + y1*y2 + z1*z2;
			}
			public static double dot_product_normalised(double x1, double y1, double x2, double y2)
			{
				double length1 = Math.Sqrt(x1*x1 + y1*y1);
				double length2 = Math.Sqrt(x2*x2 + y2*y2);
				// A zero-length vector makes the divisor 0, so the result is NaN or infinite.
				return (x1*x2 + y1*y2) / (length1 * length2);
			}
			public static double dot_product_3d_normalised(double x1, double y1, double z1, double x2, double y2, double z2)
			{
				double length1 = Math.Sqrt(x1*x1 + y1*y1 + z1*z1);
				double length2 = Math.Sqrt(x2*x2 + y2*y2 + z2*z2);
				return (x1*x2 + y1*y2 + z1*z2) / (length1 * length2);
			}
			/// <summary>
			/// Angles run counterclockwise with y pointing down. Example (0,0) to (1,-1): Atan2
			/// gives -45, and temp &lt;= 0 returns 45; (0,0) to (1,1) gives 360 - 45 = 315.
			/// Vertical and equal points are handled first, and equal points give 0.
			/// </summary>
			public static double point_direction(double _x1, double _y1, double _x2, double _y2)
			{
				double xx = (_x2 - _x1);
				double yy = (_y2 - _y1);
				if (xx == 0)
				{
					if (yy > 0) { return 270.0; }
					else if (yy < 0) { return 90.0; }
					return 0.0;
				}
				double temp = 180 * Math.Atan2(yy, xx) / Math.PI;
				temp = (Math.Round(temp * 1000000)) / 1000000;  //Because directions can be so close to 360, i am rounding to some reasonable decimal spaces.
				if (temp <= 0)
				{
					return -temp;
				}
				return 360 - temp;
			}
			public static double point_distance(double _x1, double _y1, double _x2, double _y2)
			{
				double xx = _x2 - _x1, yy = _y2 - _y1;
				return Math.Sqrt(xx * xx + yy * yy);
			}
			public static double lengthdir_x(double _len, double _dir)
			{
				double v1 = _len * Math.Cos(_dir * Math.PI / 180);
				double v2 = Math.Truncate(v1);
				// Snaps results within 0.0001 of their truncated value, so lengthdir_x(10, 90)
				// gives 0 instead of a tiny remainder near 6e-16.
				if (Math.Abs(v1 - v2) < 0.0001)
				{
					return v2;
				}
				return v1;
			}
			public static double lengthdir_y(double _len, double _dir)
			{
				// The sine is negated so that positive directions point up on a y-down axis.
				double v1 = -(_len * Math.Sin(_dir * Math.PI / 180));
				double v2 = Math.Truncate(v1);
				if (Math.Abs(v1 - v2) < 0.0001)
				{
					return v2;
				}
				return v1;
			}
			public static string string_trim(string _s)
			{
				return _s.Trim();
			}
			public static string string_trim_start(string _s)
			{
				return _s.TrimStart();
			}
			public static string string_trim_end(string _s)
			{
				return _s.TrimEnd();
			}
			public static int string_length(string _s)
			{
				// Counts text elements, not UTF-16 units: "e" plus a combining accent gives 1,
				// while string_byte_length gives 3. Because the result is an int, a call to either
				// function is not folded.
				return new StringInfo(_s).LengthInTextElements;
			}
			public static int string_byte_length(string _s)
			{
				return Encoding.UTF8.GetBytes(_s).Length;
			}
		}

		/// <summary>
		/// Thrown to abandon folding; From catches it along with any other exception.
		/// </summary>
		private sealed class NotOptimizableException : Exception
		{
			public NotOptimizableException()
			{ }
		}

		private enum OperandType
		{
			Real,
			String
		}

		/// <summary>
		/// Only the value that matches Type is set; the other stays at its default.
		/// </summary>
		private sealed class Operand
		{
			public OperandType Type { get; }
			public double RealValue { get; }
			public string StringValue { get; }

			public Operand(double value)
			{
				Type = OperandType.Real;
				RealValue = value;
			}
			public Operand(string value)
			{
				Type = OperandType.String;
				StringValue = value;
			}
		}

		/// <summary>
		/// Keyed by method name with every leading underscore removed; two names that became equal
		/// would make Add throw during type initialisation.
		/// </summary>
		private static readonly Dictionary<string, MethodInfo> ms_optimiseMethods;

		/// <summary>
		/// Holds the values of constant subexpressions evaluated so far; a binary operator pops the
		/// right operand and then the left.
		/// </summary>
		private readonly Stack<Operand> stack;

		static TreeOptimizer()
		{
			ms_optimiseMethods = new Dictionary<string, MethodInfo>();
			foreach (MethodInfo method in
			         typeof(OptimizeFunctions).GetMethods(
				         BindingFlags.Static |
				         BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
			{
				string name = method.Name;
				// Example: "_string" becomes "string".
				while (name[0] == '_')
				{
					name = name[1..];
				}

				ms_optimiseMethods.Add(name, method);
			}
		}

		private TreeOptimizer(ResourceContext context)
			: base(context)
		{
			stack = new Stack<Operand>();
		}

		public override int Visit(BinaryOperatorExpression expression)
		{
			// An "Enum.Member" access that resolves in the project's enums counts as constant and
			// pushes 0 as its value.
			if (expression.Operator == TokenType.Dot
			    && expression.Left is IdentifierExpression leftIdentifier // enum name
			    && expression.Right is IdentifierExpression rightIdentifier) // enum value
			{
				if (!Context.Project.Enums.TryGetValue(leftIdentifier.Value, out var enumContext))
					return 0;

				if (!enumContext.Meta.InstanceVariables.TryGetValue(rightIdentifier.Value, out _))
					return 0;

				stack.Push(new Operand(0));

				return 1;
			}

			// A missing side gives 0, which makes the whole expression non-constant.
			int leftType = expression.Left?.Accept(this) ?? 0;
			int rightType = expression.Right?.Accept(this) ?? 0;

			if (leftType != 1 || rightType != 1)
				throw new NotOptimizableException();

			// The right operand comes off first because it was pushed last.
			Operand rightOperand = stack.Pop();
			Operand leftOperand = stack.Pop();

			// String operands never take part in arithmetic here, so string addition is not
			// folded.
			if (leftOperand.Type != OperandType.Real
			    || rightOperand.Type != OperandType.Real)
			{
				throw new NotOptimizableException();
			}

			switch (expression.Operator)
			{
				case TokenType.Add: stack.Push(new Operand(leftOperand.RealValue + rightOperand.RealValue)); break;
				case TokenType.Subtract: stack.Push(new Operand(leftOperand.RealValue - rightOperand.RealValue)); break;
				case TokenType.Multiply: stack.Push(new Operand(leftOperand.RealValue * rightOperand.RealValue)); break;
				case TokenType.Divide: stack.Push(new Operand(leftOperand.RealValue / rightOperand.RealValue)); break;
				case TokenType.Modulo: stack.Push(new Operand(leftOperand.RealValue % rightOperand.RealValue)); break;

				// Bitwise operators truncate both operands to long, and a shift count is cast to
				// int. Example: 5.9 & 3 becomes 5 & 3 = 1.
				case TokenType.BitAnd: stack.Push(new Operand((long)leftOperand.RealValue & (long)rightOperand.RealValue)); break;
				case TokenType.BitOr: stack.Push(new Operand((long)leftOperand.RealValue | (long)rightOperand.RealValue)); break;
				case TokenType.BitXor: stack.Push(new Operand((long)leftOperand.RealValue ^ (long)rightOperand.RealValue)); break;
				case TokenType.BitLeftShift: stack.Push(new Operand((long)leftOperand.RealValue << (int)rightOperand.RealValue)); break;
				case TokenType.BitRightShift: stack.Push(new Operand((long)leftOperand.RealValue >> (int)rightOperand.RealValue)); break;

				// Both operands have already been popped, so nothing of this expression stays on
				// the stack.
				default: // unsupported operator
					return 0;
			}

			return 1;
		}

		public override int Visit(CallExpression expression)
		{
			// An unknown function returns 0 without visiting its arguments and without throwing.
			if (!ms_optimiseMethods.TryGetValue(expression.Function, out MethodInfo method))
				return 0;

			List<object> arguments = new List<object>();
			foreach (Expression arg in expression.Arguments)
			{
				if (arg.Accept(this) != 1) throw new NotOptimizableException();
				Operand op = stack.Pop();
				arguments.Add(op.Type switch
				{
					OperandType.Real => op.RealValue,
					OperandType.String => op.StringValue,
					_ => throw new NotOptimizableException()
				});
			}

			// The argument count is checked after every argument has been evaluated and popped, so
			// a mismatch leaves nothing on the stack.
			if (method.GetParameters().Length != arguments.Count) return 0;

			// The null target fits static methods. A bad argument type or an exception inside the
			// function propagates to From's catch, wrapped in TargetInvocationException in the
			// latter case.
			object result = method.Invoke(null, arguments.ToArray());
			switch (result)
			{
				case double r:
					stack.Push(new Operand(r));
					break;
				case string s:
					stack.Push(new Operand(s));
					break;
				// Results that are neither double nor string, such as the int from string_length,
				// are not folded.
				default:
					return 0;
			}

			return 1;
		}

		public override int Visit(NumberExpression expression)
		{
			stack.Push(new Operand(expression.Value));
			return 1;
		}

		public override int Visit(StringExpression expression)
		{
			stack.Push(new Operand(expression.Value));
			return 1;
		}

		/// <summary>
		/// A new optimizer for each call keeps stack contents from leaking between expressions. A
		/// string result or leftover operands keep the original, and the folded node reuses
		/// expr.Token.
		/// </summary>
		public static Expression From(ResourceContext context, Expression expr)
		{
			try
			{
				TreeOptimizer optimizer = new TreeOptimizer(context);
				expr.Accept(optimizer);

				if (optimizer.stack.Count == 1)
				{
					Operand result = optimizer.stack.Pop();
					if (result.Type == OperandType.Real)
					{
						return new NumberExpression(expr.Token, result.RealValue);
					}
				}
			}
			catch
			{
				// expression cannot be folded; it is returned unchanged
			}

			return expr;
		}

		/// <summary>
		/// Unpacks the colour bytes in the same order as colour_get_red, computes hue in degrees
		/// and saturation and value in 0-1, then scales all three to 0-255. Example: pure green
		/// 65280 gives cg = 1, hue 120, and 120 * 255 / 360 = 85.
		/// </summary>
		private static void Color_RGBToHSV(int _col, out double _h, out double _s, out double _v)
		{
			double cr = 0, cg = 0, cb = 0;
			double ch = 0, cs = 0, cv = 0;
			double m = 0, c = 0;
			cr = ((_col      ) & 255) / 255.0;
			cg = ((_col >>  8) & 255) / 255.0;
			cb = ((_col >> 16) & 255) / 255.0;
			m = Math.Min(Math.Min(cr, cg), cb);
			cv = Math.Max(Math.Max(cr, cg), cb);
			c = (cv - m);
			if (cv == 0) cs = 0;
			else if (c == 0) cs = 0;
			else cs = 1.0 * c / cv;
			if (cs == 0) ch = 0;
			else if (cr == cv) ch = 60.0 * (cg - cb) / c;
			else if (cg == cv) ch = 120.0 + 60.0 * (cb - cr) / c;
			else ch = 240.0+ 60.0 * (cr - cg) / c;
			// When red is the largest component and blue exceeds green, the hue comes out negative
			// and is wrapped into 0-360.
			if (ch < 0) ch += 360;
			_v = Math.Min(255, Math.Max(0, cv * 255));
			_s = Math.Min(255, Math.Max(0, cs * 255));
			_h = Math.Min(255, Math.Max(0, (ch * 255 / 360)));
		}
	}
}
