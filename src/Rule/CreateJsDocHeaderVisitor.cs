/*
 * Offers a quick fix that writes a JSDoc header above a function, filled in from the parameters,
 * default values and return type that the project metadata records for it. The outer visitor walks
 * the tree and builds the project's lookup name for each non-root function expression. While it
 * descends, the currentVarDecl fields carry the name and token of the assignment, var declaration
 * or struct key that the function is bound to, and they are saved and restored around nested
 * visits. When the lookup succeeds, it raises the quick fix over the declaration span. Choosing
 * the quick fix runs the nested Rewriter, which finds the node owning the same token and replaces
 * that token's leading whitespace with the kept preamble, the new header and the postamble.
 */
using System.Text;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
	/// <summary>
	/// Apply JsDoc generated comments based off of function parameters
	/// </summary>
	[GmlVisitor]
	public sealed class CreateJsDocHeaderVisitor : ContextualVisitor
	{
		/// <summary>
		/// Token the header is placed in front of when the function is bound by an assignment, a
		/// var or a struct key; null means the function's own keyword token is used.
		/// </summary>
		private Token? currentVarDeclToken;
		/// <summary>
		/// Binding name used in place of the function's own name when the lookup name is built;
		/// null outside such a binding.
		/// </summary>
		private string? currentVarDeclIdent;

		public CreateJsDocHeaderVisitor(ResourceContext context)
			: base(context)
		{
			this.currentVarDeclToken = null;
			this.currentVarDeclIdent = null;
		}

		public override int Visit(FunctionExpression expression)
		{
			// The context's own root function is not offered a header; only its contents are
			// walked.
			if (Context.RootExpression == expression)
				return base.Visit(expression);

			string? currentContextName;
			// Nested lookup names join the owner and the binding name with "$$": inside a function
			// context named scr_a, `var inner = function(){}` is looked up as "scr_a$$inner". In
			// an object's event, the owner part is the object name, an underscore and the event's
			// short name.
			if (Context.Type == ContextType.Function)
			{
				currentContextName = Context.Name + "$$";
				currentContextName += this.currentVarDeclIdent ?? expression.FunctionName;
			}
			else if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext? objContext))
			{
				currentContextName = objContext.Name + "_" + EventNames.GetShortName((GMEvent)Context.Container!, out _, out _) + "$$";
				currentContextName += this.currentVarDeclIdent ?? expression.FunctionName;
			}
			else
				currentContextName = this.currentVarDeclIdent ?? expression.FunctionName;

			// Attempt to find the context of the function
			if (Context.Project.Contexts.TryGetFunction(currentContextName, out ResourceContext? context))
			{
				// A bound function gets its header above the binding's token, so the header lands
				// before `var` or the assigned name rather than between it and `function`.
				Token declToken = this.currentVarDeclToken ?? expression.FunctionToken!;
				// The quick-fix span ends at the constructor token when there is one, otherwise at
				// the closing parenthesis of the parameter list.
				Token returnToken = expression.ConstructorToken ?? expression.RightParametersParenToken!;
				this.Mark(declToken, returnToken, context ?? Context);
			}

			// Clears the binding while the body is visited, so functions nested inside fall back
			// to their own names; it is then restored for siblings that follow.
			Token? prevDeclToken = this.currentVarDeclToken;
			string? prevDeclIdent = this.currentVarDeclIdent;
			this.currentVarDeclToken = null;
			this.currentVarDeclIdent = null;
			int result = base.Visit(expression);
			this.currentVarDeclIdent = prevDeclIdent;
			this.currentVarDeclToken = prevDeclToken;
			return result;
		}

		public override int Visit(BinaryOperatorExpression expression)
		{
			// Only plain or ??= assignments of a function literal carry a binding; any other
			// binary expression is walked with the binding unchanged.
			if (expression.Operator is TokenType.Assign or TokenType.NullishCoalesceAssign
				&& expression.Right is FunctionExpression)
			{
				Token? prevDeclToken = this.currentVarDeclToken;
				string? prevDeclIdent = this.currentVarDeclIdent;

				// The left side is visited before the binding is set, so functions inside it are
				// not named after this assignment.
				expression.Left?.Accept(this);

				this.currentVarDeclToken = expression.StartToken;
				// The binding name is the text of the assignment's first token: for `move =
				// function(){}` it is "move".
				this.currentVarDeclIdent = expression.StartToken?.Value;

				expression.Right?.Accept(this);

				this.currentVarDeclIdent = prevDeclIdent;
				this.currentVarDeclToken = prevDeclToken;
			}
			else
			{
				expression.Left.Accept(this);
				expression.Right.Accept(this);
			}

			// Both sides are walked directly here, so the base visit is skipped and the result is
			// always 0.
			return 0;
		}

		public override int Visit(VarExpression expression)
		{
			// Only a single-declaration var is treated as a binding; a list such as `var a =
			// function(){}, b = 1` goes to the base visit.
			if (expression.Declarations.Count != 1)
				return base.Visit(expression);

			VarExpression.Declaration? declaration = expression.Declarations[0];
			if (declaration == null)
				return base.Visit(expression);

			// A non-function initializer is still visited, but with no binding set.
			if (declaration.Initializer is FunctionExpression)
			{
				this.currentVarDeclToken = expression.Token;
				this.currentVarDeclIdent = declaration.Name;
			}

			declaration.Initializer?.Accept(this);

			// Resets to null rather than to the earlier values, so no binding remains for later
			// siblings.
			this.currentVarDeclToken = null;
			this.currentVarDeclIdent = null;

			return 0;
		}

		public override int Visit(StructLiteralExpression expression)
		{
			Token? prevDeclToken = this.currentVarDeclToken;
			string? prevDeclIdent = this.currentVarDeclIdent;

			// Each member's key token becomes the insertion point while the name stays null, so a
			// member function is looked up by its own name.
			this.currentVarDeclIdent = null;
			for (int i = 0; i < expression.Definitions.Count; i++)
			{
				StructLiteralExpression.Definition definition = expression.Definitions[i];

				this.currentVarDeclToken = definition.KeyToken;
				definition.Value?.Accept(this);
				this.currentVarDeclToken = null;
			}

			this.currentVarDeclIdent = prevDeclIdent;
			this.currentVarDeclToken = prevDeclToken;

			return 0;
		}

		/// <summary>
		/// The action is deferred: the tokens and the target context are captured now, and the
		/// rewrite runs only when the quick fix is chosen.
		/// </summary>
		private void Mark(Token startToken, Token endToken, ResourceContext? context)
		{
			if (startToken == null)
				throw new ArgumentNullException(nameof(startToken));
			if (endToken == null)
				throw new ArgumentNullException(nameof(endToken));

			// Create fix
			Context.RaiseQuickFix(startToken, endToken, "Create JSDoc Header", fix, "10_Ungrouped");
			void fix()
			{
				// Stages the rewriter against this visitor's context and commits it, which writes
				// the header onto the token the rewriter matches.
				var rewriter = global::Feather.Logic.RewriteEngine.Stage(new Rewriter(startToken, context, false), Context!);
				rewriter.Commit();
			}
		}

		/// <summary>
		/// Locates the node whose binding or function token equals targetToken and replaces that
		/// token's leading whitespace with a generated header.
		/// </summary>
		public sealed class Rewriter : RewriteVisitor
		{
			private readonly ResourceContext targetContext;
			private readonly Token targetToken;
			/// <summary>
			/// When true, an empty trailing `//` or `///` comment line is removed from the preamble
			/// before the header is inserted.
			/// </summary>
			private readonly bool trimPreambleComments;

			public Rewriter(Token targetToken, ResourceContext targetContext, bool trimPreambleComments)
			{
				this.targetToken = targetToken ?? throw new ArgumentNullException(nameof(targetToken));
				this.targetContext = targetContext;
				this.trimPreambleComments = trimPreambleComments;
			}

			public override Expression Visit(FunctionExpression expression)
			{
				// Matches either the function keyword token or its identifier, but in both cases
				// the header is placed before the keyword token.
				if (object.Equals(expression.FunctionToken, this.targetToken)
					|| object.Equals(expression.Identifier, this.targetToken))
				{
					this.ApplyJsDocTo(expression.FunctionToken!);
				}
				return base.Visit(expression);
			}

			public override Expression Visit(BinaryOperatorExpression expression)
			{
				if (object.Equals(expression.StartToken, this.targetToken))
					this.ApplyJsDocTo(expression.StartToken!);

				return base.Visit(expression);
			}

			public override Expression Visit(VarExpression expression)
			{
				if (object.Equals(expression.Token, this.targetToken))
					this.ApplyJsDocTo(expression.Token!);

				return base.Visit(expression);
			}

			public override Expression Visit(StructLiteralExpression expression)
			{
				// Every definition whose key token matches gets a header, and then the base visit
				// continues into the members.
				for (int i = 0; i < expression.Definitions.Count; i++)
				{
					StructLiteralExpression.Definition definition = expression.Definitions[i];
					if (object.Equals(definition.KeyToken, this.targetToken))
					{
						this.ApplyJsDocTo(definition.KeyToken!);
					}
				}

				return base.Visit(expression);
			}

			private void ApplyJsDocTo(Token token)
			{
				JsDoc jsDoc = BuildJsDocFromContext(this.targetContext);
				bool preserveWhitespace = false;

				// A CommentStyle of None means the function had no earlier header; the text in
				// front of it is then kept from WhitespaceSource, and the style comes from the
				// user setting.
				if (jsDoc.CommentStyle == JsDocCommentStyle.None)
				{
					preserveWhitespace = true;
				}

				// Update this jsdoc with information from the old one
				UpdateJsDocWithExisting(jsDoc, this.targetContext);

				// Determine comment style to use
				JsDocCommentStyle commentStyle;
				if (preserveWhitespace)
					commentStyle = FeatherRuntime.Settings.JsDocStylePreferMultiline ? JsDocCommentStyle.MultiLine : JsDocCommentStyle.SingleLine;
				else
					commentStyle = jsDoc.CommentStyle;

				// Build header string
				string tabString = JsDocParser.DetectTabString(token.Whitespace);
				// The header is indented with the tab string detected in the token's current
				// whitespace.
				string jsdocHeader = BuildHeaderComment(jsDoc, tabString, commentStyle);

				// Rebuild token whitespace
				StringBuilder headJSDoc = new StringBuilder(jsdocHeader.Length + 32);

				// Trailing spaces and tabs are cut from the kept text so that the header's own
				// indentation is not doubled; newlines stay, so "\n\t\t" becomes "\n".
				string tsollSource = TrimTabSpaceEnd(preserveWhitespace ? jsDoc.WhitespaceSource : jsDoc.Preamble);
				string jsPostamble = TrimTabSpaceStart(jsDoc.Postamble);

				// Trimming runs again after comment removal, because removing a line can expose
				// new trailing tabs: "foo\n\t///\n" becomes "foo\n\t" and then "foo\n".
				tsollSource = TrimPreambleComments(tsollSource);
				tsollSource = TrimTabSpaceEnd(tsollSource);

				headJSDoc.Append(tsollSource);
				headJSDoc.Append(jsdocHeader);
				// An existing postamble follows the header, indented by the tab string. Without
				// one, a newline and the tab string are added so the function's token starts
				// indented on the next line.
				if (jsPostamble != string.Empty)
				{
					headJSDoc.Append(tabString + jsPostamble);
				}
				else
				{
					headJSDoc.AppendLine();
					headJSDoc.Append(tabString);
				}

				// The whole header lives in the target token's leading whitespace, so no other
				// token changes.
				token.Whitespace = headJSDoc.ToString();
			}

			/// <summary>
			/// Removes the last `//` comment in the preamble only when it holds nothing but
			/// slashes, asterisks and whitespace. The quick fix in this file builds the rewriter
			/// with trimPreambleComments false, so there the input is returned unchanged.
			/// </summary>
			private string TrimPreambleComments(string jsPreamble)
			{
				if (!this.trimPreambleComments || jsPreamble.Length == 0)
					return jsPreamble;

				// Stage 1: Find the last comment block
				int preambleCommentStart = jsPreamble.LastIndexOf("//", StringComparison.Ordinal);
				if (preambleCommentStart < 0)
					return jsPreamble; // no comments

				// LastIndexOf returns the last of overlapping matches, so for "///" it points at
				// the second slash; walking back reaches the first one.
				while (preambleCommentStart > 1 && jsPreamble[preambleCommentStart - 1] == '/')
				{
					preambleCommentStart--;
				}

				// Stage 2: Find the end of the comment block
				int preambleCommentEnd = jsPreamble.IndexOf('\n', preambleCommentStart);
				// With no newline, the comment is taken to run to the end of the string.
				if (preambleCommentEnd < 0)
					preambleCommentEnd = jsPreamble.Length - 1;

				int preambleCommentRemoveStart = preambleCommentStart;
				// Skips the comment's slashes and asterisks so that only its text is tested, while
				// the removal range still starts at the first slash.
				while (preambleCommentStart < preambleCommentEnd && (jsPreamble[preambleCommentStart] == '*' || jsPreamble[preambleCommentStart] == '/'))
				{
					preambleCommentStart++;
				}

				// Stage 3: Check if all whitespace
				preambleCommentEnd++;
				// The removal end is one past the newline, so the whole line goes: for
				// "foo\n///\n" the range is 4 to 8 and the result is "foo\n".
				int preambleCommentRemoveEnd = preambleCommentEnd;
				bool isWhiteSpace = true;
				// Scans back from the newline to the first character after the slashes; any
				// non-whitespace character keeps the comment.
				while (isWhiteSpace && preambleCommentEnd > preambleCommentStart)
				{
					preambleCommentEnd--;
					if (!char.IsWhiteSpace(jsPreamble[preambleCommentEnd]))
						isWhiteSpace = false;
				}

				// Stage 4: Remove comments
				if (isWhiteSpace)
				{
					jsPreamble = jsPreamble.Remove(preambleCommentRemoveStart, preambleCommentRemoveEnd - preambleCommentRemoveStart);
				}

				return jsPreamble;
			}
			/// <summary>
			/// Trims only spaces and tabs from the end; an input that is all spaces and tabs gives
			/// an empty string.
			/// </summary>
			private static string TrimTabSpaceEnd(string whitespace)
			{
				int i = whitespace.Length - 1;
				for (; i >= 0; i--)
				{
					char c = whitespace[i];
					if (c != ' ' && c != '\t')
						break;
				}
				return whitespace.Substring(0, i + 1);
			}
			/// <summary>
			/// Trims only spaces and tabs from the start, leaving a leading newline in place.
			/// </summary>
			private static string TrimTabSpaceStart(string whitespace)
			{
				int i = 0;
				for (; i < whitespace.Length; i++)
				{
					char c = whitespace[i];
					if (c != ' ' && c != '\t')
						break;
				}
				return whitespace.Substring(i, whitespace.Length - i);
			}

			/// <summary>
			/// Builds a fresh JsDoc from the function's parsed metadata, taking only the
			/// surrounding whitespace and the comment style from its earlier documentation;
			/// descriptions are filled in later by UpdateJsDocWithExisting.
			/// </summary>
			private static JsDoc BuildJsDocFromContext(ResourceContext targetContext)
			{
				if (targetContext is null)
					throw new ArgumentNullException(nameof(targetContext));

				ContextMetadata meta = targetContext.Meta;

				JsDoc jsDoc = new JsDoc
				{
					WhitespaceSource = meta.Documentation.WhitespaceSource,
					Preamble = meta.Documentation.Preamble,
					Postamble = meta.Documentation.Postamble,
					CommentStyle = meta.Documentation.CommentStyle
				};

				// Create argument docs
				foreach (ContextMetadata.NamedParameter parameter in meta.Parameters)
				{
					// A parameter named argument with no index is written as a single "..." entry
					// of any type.
					if (parameter.Name == "argument" && parameter.Index is null)
					{
						jsDoc.Parameters.Add(new JsDocType()
						{
							Name = "...",
							Type = eGmlType.Any
						});
						continue;
					}

					// Indexed parameters gain their index, and parameters with an initializer are
					// bracketed: display name x with index 2 and an initializer becomes "[x[2]]".
					string paramName = parameter.DisplayName;
					if (parameter.Index != null)
						paramName += '[' + parameter.Index.ToString() + ']';
					if (parameter.Initializer != null)
						paramName = '[' + paramName + ']';

					// Create expression string representation for default parameter initializers
					string? initString = null;
					if (parameter.Initializer is not null)
					{
						// A default of the identifier undefined adds no default text; any other
						// initializer is reprinted as source text.
						if (parameter.Initializer is not IdentifierExpression iexp || (iexp.Value is not "undefined"))
							initString = GetExpressonString(parameter.Initializer);
					}

					jsDoc.Parameters.Add(new JsDocType()
					{
						Name = paramName,
						Type = parameter.Type,
						Default = initString
					});
				}

				// Create return docs
				jsDoc.ReturnType = new JsDocType()
				{
					Type = meta.ReturnType.Type
				};

				return jsDoc;
			}

			private static void UpdateJsDocWithExisting(JsDoc jsDoc, ResourceContext targetContext)
			{
				if (jsDoc is null)
					throw new ArgumentNullException(nameof(jsDoc));
				if (targetContext is null)
					throw new ArgumentNullException(nameof(targetContext));

				// Old entries are matched by position, not by name, so reordered parameters take
				// the descriptions and types of whatever stood at their index before.
				JsDoc existing = targetContext.Meta.Documentation;

				// The description is the first non-blank of the new value, the old value and the
				// placeholder "Function Description".
				jsDoc.Description = StringFallback(jsDoc.Description, existing.Description, "Function Description");

				if (existing.Parameters != null && jsDoc.Parameters != null)
				{
					for (int i = 0; i < jsDoc.Parameters.Count; i++)
					{
						JsDocType newDoc = jsDoc.Parameters[i];
						JsDocType oldDoc;
						// A parameter beyond the end of the old list gets the placeholder
						// "Description".
						if (i < existing.Parameters.Count)
						{
							oldDoc = existing.Parameters[i];
						}
						else
						{
							newDoc.Description = StringFallback(newDoc.Description, "Description");
							continue;
						}

						newDoc.Description = StringFallback(newDoc.Description, oldDoc.Description, "Description");

						// An inferred type that is only ArgumentIdentity, Undefined, Any or Unset
						// counts as unknown and is replaced by the old documented type.
						if (newDoc.Type.IsOnly(eGmlType.ArgumentIdentity) || newDoc.Type.IsOnly(eGmlType.Undefined) || newDoc.Type.IsOnly(eGmlType.Any) || newDoc.Type.IsOnly(eGmlType.Unset))
							newDoc.Type = oldDoc.Type;
					}
				}
				if (existing.ReturnType != null && jsDoc.ReturnType != null)
				{
					jsDoc.ReturnType.Description = StringFallback(jsDoc.ReturnType.Description, existing.ReturnType.Description, "Description");
					if (jsDoc.ReturnType.Type.IsOnly(eGmlType.ArgumentIdentity) || jsDoc.ReturnType.Type.IsOnly(eGmlType.Undefined) || jsDoc.ReturnType.Type.IsOnly(eGmlType.Any) || jsDoc.ReturnType.Type.IsOnly(eGmlType.Unset))
						jsDoc.ReturnType.Type = existing.ReturnType.Type;
				}

				// These flags and the context have no metadata source, so they are always carried
				// over from the old documentation.
				jsDoc.Ignore = existing.Ignore;
				jsDoc.Deprecated = existing.Deprecated;
				jsDoc.Context = existing.Context;
			}

			private static string BuildHeaderComment(JsDoc jsDoc, string tabString, JsDocCommentStyle commentStyle)
			{
				if (jsDoc is null)
					throw new ArgumentNullException(nameof(jsDoc));

				StringBuilder comment = new StringBuilder(256);
				string prefix = tabString;

				if (commentStyle == JsDocCommentStyle.MultiLine)
				{
					prefix += " * ";

					// Start-block comment beginning
					comment.Append(tabString);
					comment.Append("/**");
					comment.AppendLine();
				}
				else
				{
					prefix += "/// ";
				}

				// Append function description
				if (!string.IsNullOrWhiteSpace(jsDoc.Description))
				{
					// Each description line becomes its own comment line, with the carriage return
					// of CRLF text stripped.
					string[] functionDescriptionLines = jsDoc.Description.Split('\n');
					foreach (string descriptionLine in functionDescriptionLines)
					{
						comment.Append(prefix);
						if (commentStyle == JsDocCommentStyle.SingleLine)
							comment.Append("@desc ");
						comment.Append(descriptionLine.TrimEnd('\r'));
						comment.AppendLine();
					}
				}

				// Append params
				if (jsDoc.Parameters != null)
				{
					for (int i = 0; i < jsDoc.Parameters.Count; i++)
					{
						JsDocType paramData = jsDoc.Parameters[i];
						// Entries with a blank name are not written.
						if (string.IsNullOrWhiteSpace(paramData.Name))
							continue;

						comment.Append(prefix);
						// A parameter line has the form `@param {type} name=default description`,
						// with the type's ToString text lower-cased; the default and the
						// description appear only when present.
						comment.Append($"@param {{{paramData.Type.ToString().ToLowerInvariant()}}}");
						comment.Append(' ');
						if (paramData.IsOptional)
							comment.Append('[');
						comment.Append(paramData.Name);
						if (!string.IsNullOrEmpty(paramData.Default))
						{
							comment.Append('=');
							comment.Append(paramData.Default);
						}
						if (paramData.IsOptional)
							comment.Append(']');
						if (!string.IsNullOrWhiteSpace(paramData.Description))
						{
							comment.Append(' ');
							comment.Append(paramData.Description);
						}
						comment.AppendLine();
					}
				}

				// Append return type if we have one
				if (jsDoc.ReturnType != null && !jsDoc.ReturnType.Type.IsOnly(eGmlType.Unset))
				{
					// The @returns line is left out when the return type is only Unset.
					comment.Append(prefix);
					comment.Append($"@returns {{{jsDoc.ReturnType.Type.ToString().ToLowerInvariant()}}}");
					if (!string.IsNullOrWhiteSpace(jsDoc.ReturnType.Description))
					{
						comment.Append(' ');
						comment.Append(jsDoc.ReturnType.Description);
					}
					comment.AppendLine();
				}

				// Append context if needed
				if (!string.IsNullOrEmpty(jsDoc.Context))
				{
					comment.Append(prefix);
					comment.Append("@context ");
					comment.Append(jsDoc.Context);
					comment.AppendLine();
				}

				// Deprecated comment suffix
				if (jsDoc.Deprecated)
				{
					comment.Append(prefix);
					comment.Append("@deprecated");
					comment.AppendLine();
				}

				// Ignore datatype comment suffix
				if (jsDoc.Ignore)
				{
					comment.Append(prefix);
					comment.Append("@ignore");
					comment.AppendLine();
				}

				// After the closing line, trailing newlines and tabs are trimmed from the whole
				// text, so the caller decides what follows the header.
				if (commentStyle == JsDocCommentStyle.MultiLine)
				{
					// Start-block comment ending
					comment.Append(tabString);
					comment.Append(" */");
					comment.AppendLine();
				}

				// Return result
				return comment.ToString().TrimEnd(new char[] { '\r', '\n', '\t' });
			}

			private static string? GetExpressonString(Expression? expr)
			{
				if (expr is null)
					return null;

				// The source text of a default value comes from reprinting the expression, trimmed
				// of surrounding whitespace.
				return ReprintBuilder.Build(expr).Trim();
			}

			/// <summary>
			/// Returns the first argument that is not null, empty or whitespace, or null if there
			/// is none; a placeholder passed last therefore acts as the default.
			/// </summary>
			private static string? StringFallback(params string?[] values)
			{
				if (values == null)
					throw new ArgumentNullException(nameof(values));

				for (int i = 0; i < values.Length; i++)
				{
					string? value = values[i];
					if (!string.IsNullOrWhiteSpace(value))
						return value;
				}
				return null;
			}
		}
	}
}
