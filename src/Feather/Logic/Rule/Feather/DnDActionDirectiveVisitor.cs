/*
 * Records the "@DnD" directives written in doc comments just before each statement, and stores
 * each action that carries a hash in the context's metadata together with the range of lines it
 * covers. The Visit methods walk the statements of a script, an event or the root function. For
 * each statement they call ProcessDirectives on its start token before descending into it.
 * ProcessDirectives pulls the doc-comment text out of the token's leading whitespace and parses it
 * one directive at a time with a shared index. It then closes the previous action's range at the
 * line before the new one begins. The lastDnDActionInfo field carries that open action from one
 * call to the next, so statements must be visited in source order.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Resources;

namespace Feather.Logic.Rule.Feather
{
	internal sealed class DnDActionDirectiveVisitor : ContextualVisitor
	{
		/// <summary>
		/// Directive kinds recognised after '@'; None also stops parsing of the rest of the comment
		/// text.
		/// </summary>
		private enum Directive
		{
			None,
			Action,
			Version,
			Hash,
			Argument
		}

		private static readonly char[] NewLineChars = {'\r', '\n'};

		private DnDActionInfo lastDnDActionInfo;

		public DnDActionDirectiveVisitor(ResourceContext context)
			: base(context)
		{ }

		private void ProcessDirectives(Token token)
		{
			var whitespace = token?.Whitespace;
			// A token without "@DnD" in its leading whitespace leaves all state unchanged, so an
			// open action keeps extending over that statement.
			if (token is null || !whitespace.Contains("@DnD")) return;

			var content = whitespace;
			ExtractDndComments(content, out var docComments);

			var lines = content.Split('\n');

			// idx counts the lines after the last one containing "@DnD", leaving out the final
			// split segment, which is the text on the token's own line. Example: whitespace "///
			// @DnDHash : x\n\n" splits into three parts; j starts at 1 on an empty part, so idx
			// becomes 1, then j = 0 breaks, giving LineFrom = token.Line - 1.
			var idx = 0;
			for (var j = lines.Length - 2; j >= 0; j--)
			{
				if (lines[j].Contains("@DnD")) break;
				idx++;
			}

			var dndAction = new DnDActionInfo
			{
				LineFrom = token.Line - idx,
				LineTo = Int32.MaxValue
			};

			// Each pass moves i0 forward, and an unknown or missing directive sets it to size, so
			// the loop always ends.
			int i0 = 0, size = docComments.Length;
			while (i0 < size)
			{
				ParseDirective(dndAction, docComments, ref i0, size);
			}

			// The previous action is closed for any "@DnD" token, even one whose new action has no
			// hash and is not stored.
			if (this.lastDnDActionInfo is not null)
			{
				this.lastDnDActionInfo.LineTo = dndAction.LineFrom - 1;
				this.lastDnDActionInfo = null;
			}

			// Only an action with a non-empty @DnDHash value is recorded, and only that one
			// becomes the open action.
			if (!string.IsNullOrEmpty(dndAction.Hash))
			{
				this.Context.Meta.DndActions.Add(dndAction);
				this.lastDnDActionInfo = dndAction;
			}
		}

		private static void ExtractDndComments(string content, out string docComments)
		{
			var size = content.Length;
			if (size == 0) { docComments = String.Empty; return; }

			var sb = new StringBuilder(128);

			for (var i = content.IndexOf('/'); i != -1 && i + 1 < size; i = content.IndexOf('/', i + 1))
			{
				var secondSlash = content[i + 1];

				bool isMultiLine;
				if (secondSlash == '/') isMultiLine = false;
				else if (secondSlash == '*') isMultiLine = true;
				else continue;

				i++;

				var isDocComment = i + 1 < size && content[i + 1] == secondSlash;
				i++;

				if (isDocComment) i++;

				// A comment marker at the very end of the content has no body to copy.
				if (i >= size) break;

				if (isMultiLine)
				{
					var start = i;

					i = content.IndexOf("*/", i, StringComparison.Ordinal);
					var end = i == -1 ? size : i + 2;
					if (isDocComment)
					{
						sb.AppendLine(content.Substring(start, end - start));
					}
					if (i == -1) break;
					i = end;
				}
				else
				{
					var start = i;

					// Stopping at either '\r' or '\n' keeps a CRLF line ending out of the copied
					// body.
					i = content.IndexOfAny(NewLineChars, i);
					var end = i == -1 ? size : i;
					if (isDocComment)
					{
						sb.AppendLine(content.Substring(start, end - start));
					}
					if (i == -1) break;
					i = end;
				}
			}

			docComments = sb.ToString();
		}

		/// <summary>
		/// Skip moves past characters that are neither letters, digits nor the allowed symbols,
		/// which lands on the '@'. Version and Argument values are read so the index moves past
		/// them, but they are discarded.
		/// </summary>
		private static void ParseDirective(DnDActionInfo dndActionInfo, string content, ref int i, int limit)
		{
			Skip(content, ref i, limit);

			switch (TakeDirective(content, ref i, limit))
			{
				case Directive.Action: TakeDirectiveDelimiter(content, ref i, limit); dndActionInfo.Type = TakeTrailingContent(content, ref i, limit); break;
				case Directive.Version: TakeDirectiveDelimiter(content, ref i, limit); TakeTrailingContent(content, ref i, limit); break;
				case Directive.Hash: TakeDirectiveDelimiter(content, ref i, limit); dndActionInfo.Hash = TakeTrailingContent(content, ref i, limit); break;
				case Directive.Argument: TakeDirectiveDelimiter(content, ref i, limit); TakeTrailingContent(content, ref i, limit); break;

				// Text that does not start with a known directive ends parsing of the whole block,
				// so any directives after it are ignored.
				default: i = limit; break;
			}
		}

		private static Directive TakeDirective(string content, ref int i, int limit)
		{
			if (!NextChar(content, i, limit, '@')) return Directive.None;

			i++;

			// Take stops at the first whitespace or symbol, so "@DnDHash : x" yields "DnDHash";
			// the match is case-sensitive.
			return Take(content, ref i, limit) switch
			{
				"DnDAction" => Directive.Action,
				"DnDVersion" => Directive.Version,
				"DnDHash" => Directive.Hash,
				"DnDArgument" => Directive.Argument,

				_ => Directive.None
			};
		}

		/// <summary>
		/// Consumes the run of spaces and colons, such as " : ", that separates a directive name
		/// from its value.
		/// </summary>
		private static void TakeDirectiveDelimiter(string content, ref int i, int limit)
		{
			_ = Take(content, ref i, limit, static x => !(x == ' ' || x == ':'));
		}

		/// <summary>
		/// Reads up to and including the next '\n', together with a '\r' before it, and trims
		/// trailing whitespace to give the directive's value.
		/// </summary>
		static string TakeTrailingContent(string content, ref int i, int limit)
		{
			var start = i;

			while (i < limit)
			{
				if (NextChar(content, i, limit, '\r')) i++;
				if (NextChar(content, i, limit, '\n'))
				{
					i++;
					break;
				}
				i++;
			}

			var value = content.Substring(start, i - start);

			return value.TrimEnd();
		}

		/// <summary>
		/// True for the characters that Skip passes over and that end a token in Take; letters,
		/// digits and the listed identifier and bracket characters count as content.
		/// </summary>
		private static bool IsWhitespaceOrSymbol(char chr)
		{
			return !char.IsLetterOrDigit(chr) && chr != '_' && chr != '.' && chr != '$' && chr != '@'
			       && chr != '{' && chr != '}' && chr != '(' && chr != ')' && chr != '[' && chr != ']'
			       && chr != '`';
		}

		static bool NextChar(string content, int i, int limit, char expect)
		{
			return i < limit && content[i] == expect;
		}

		static void Skip(string content, ref int i, int limit, Predicate<char> pWhile = null)
		{
			pWhile ??= IsWhitespaceOrSymbol;
			while (i < limit && pWhile(content[i])) i++;
		}

		static string Take(string content, ref int i, int limit, Predicate<char> pUntil = null)
		{
			pUntil ??= IsWhitespaceOrSymbol;

			var start = i;
			while (i < limit)
			{
				if (pUntil(content[i])) return content.Substring(start, i - start); i++;
			}

			return content.Substring(start);
		}

		/// <summary>
		/// Counts one plus every '\n' after the leading whitespace run. Example: "  a\nb\n" skips
		/// to index 2, then finds '\n' at 3 and at 5, and returns 3.
		/// </summary>
		private static int CountWhitespaceLines(string value)
		{
			var count = 1;

			int i = 0;
			while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
			i = value.IndexOf('\n', i);
			while (i != -1)
			{
				count++;
				i = value.IndexOf('\n', i + 1);
			}

			return count;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void ProcessExpression(Expression expr)
		{
			// Directives are read before the statement is visited, so a later nested statement's
			// directive ends the current action at the line before it.
			if (expr is null) throw new ArgumentNullException(nameof(expr));
			ProcessDirectives(expr.StartToken);
		}

		public override int Visit(ScriptExpression expression)
		{
			// The context that owns the script drops previously found actions and takes
			// IsVisualDocument from the container's isDnD flag; any other container gives false.
			if (this.Context.OwnsScript)
			{
				this.Context.Meta.DndActions.Clear();


				this.Context.Meta.IsVisualDocument = Context.Container switch
				{
					GMEvent  gmEvent  => gmEvent.isDnD,

#pragma warning disable CS0618
					GMScript gmScript => gmScript.isDnD,
#pragma warning restore CS0618

					_ => false
				};
			}

			var expressions = expression.Expressions;
			for (int i = 0, n = expressions.Count; i < n; i++)
			{
				var e = expressions[i];
				ProcessExpression(e);
				e.Accept(this);
			}

			return 0;
		}

		public override int Visit(FunctionExpression expression)
		{
			// only process CE event handler functions.
			if (ReferenceEquals(Context.RootExpression, expression))
			{
				// Only the root function is visited, so directives inside nested function
				// expressions are not recorded.
				this.Context.Meta.DndActions.Clear();

				base.Visit(expression);

				return 0;
			}

			return 0;
		}

		public override int Visit(BlockExpression expression)
		{
			var expressions = expression.Expressions;
			for (int i = 0, n = expressions.Count; i < n; i++)
			{
				var e = expressions[i];
				ProcessExpression(e);
				e.Accept(this);
			}

			return 0;
		}
	}
}
