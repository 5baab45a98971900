/*
 * Turns parsed code back into source text by writing each token's leading whitespace and value in
 * the order the tokens appear in the text. Each visitor method writes one node's optional wrapping
 * parens, its own tokens and its children, then its terminating semicolon, and returns 0. One
 * TokenStringBuilder receives every token of a tree, so template string state runs across nodes;
 * it skips null tokens, which lets the visitors pass optional tokens without checks. The token
 * overload of Build prints a raw run of tokens with no tree.
 */
using System;
using System.Collections.Generic;
using System.Text;

using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Rewriting
{
    public sealed class ReprintBuilder : IExpressionVisitor<int>
    {
        /// <summary>
        /// Writes tokens one by one and adds the string delimiters that token values do not hold.
        /// The flag carries template state from token to token, so all tokens of a template must
        /// go through one instance.
        /// </summary>
        private sealed class TokenStringBuilder
        {
            /// <summary>
            /// Set after a template's text piece (TemplateString or TemplateStringPart). The piece
            /// ended at '{' unless the next token is the TemplateStringTerminator, so that '{' is
            /// written when the next token comes, ahead of its whitespace.
            /// </summary>
            private bool afterTemplateText;

            private readonly StringBuilder builder;

            public TokenStringBuilder()
            {
                this.builder = new StringBuilder();
            }

            public void Append(Token token)
            {
                if (this.builder == null)
                    throw new ArgumentNullException("builder");
                // Null tokens are skipped, so callers pass optional tokens such as an absent comma
                // or semicolon directly.
                if (token == null)
                    return;
                // Trace for $"a{x}b": TemplateString a writes $"a and sets the flag; identifier x
                // first gets the pending { and then x, clearing the flag; TemplateStringPart b
                // writes }b and sets the flag; a TemplateStringTerminator holding no value skips
                // the { and writes the closing quote, giving $"a{x}b".
                if (this.afterTemplateText && token.Type != TokenType.TemplateStringTerminator)
                    this.builder.Append('{');
                // Updated only after the pending-brace check, since that check needs the previous
                // token's state.
                this.afterTemplateText = token.Type is TokenType.TemplateString or TokenType.TemplateStringPart;
                // Whitespace goes before any opening delimiter so the delimiter stays attached to
                // its value.
                if (token.Whitespace != null)
                    this.builder.Append(token.Whitespace);
                // Verbatim literals reopen with @" or @'. A template start opens $", and each later
                // template piece starts with the '}' that closes the interpolation before it.
                if (token.Type == TokenType.LiteralStringDouble)
                    this.builder.Append("@\"");
                else if (token.Type == TokenType.LiteralStringSingle)
                    this.builder.Append("@'");
                else if (token.Type == TokenType.TemplateString)
                    this.builder.Append("$\"");
                else if (token.Type == TokenType.TemplateStringPart)
                    this.builder.Append('}');
                else if (token.Type == TokenType.String)
                    this.builder.Append('"');
                if (token.Value != null)
                    this.builder.Append(token.Value);
                // Plain and @" strings close with ", and @' closes with '. The terminator closes
                // the $" string.
                if (token.Type is TokenType.String or TokenType.LiteralStringDouble or TokenType.TemplateStringTerminator)
                    this.builder.Append('"');
                else if (token.Type == TokenType.LiteralStringSingle)
                    builder.Append('\'');
            }

            public override string ToString()
            {
                return this.builder.ToString();
            }
        }

        private readonly TokenStringBuilder builder;

        /// <summary>
        /// Private, so instances exist only inside Build(Expression), one per call, and never carry
        /// text from an earlier tree.
        /// </summary>
        private ReprintBuilder()
        {
            this.builder = new TokenStringBuilder();
        }

        public override string ToString()
        {
            return this.builder.ToString();
        }

        private void PrintToken(Token token)
        {
            this.builder.Append(token);
        }

        /// <summary>
        /// Stops at the first EndOfStream or MacroTerminator and writes neither, so only the text
        /// before that token is returned. Each call uses a fresh builder.
        /// </summary>
        public static string Build(IEnumerable<Token> tokens)
        {
            var builder = new TokenStringBuilder();
            foreach (var token in tokens) {
                if (token.Type == TokenType.EndOfStream)
                    break;
                if (token.Type == TokenType.MacroTerminator)
                    break;
                builder.Append(token);
            }
            return builder.ToString();
        }

        /// <summary>
        /// A fresh visitor per call walks the whole tree into one builder and returns its text.
        /// </summary>
        public static string Build(Expression expr)
        {
            var @this = new ReprintBuilder();
            expr.Accept(@this);
            return @this.ToString();
        }

        /// <summary>
        /// Prints a function in source order: optional wrapping paren, the keyword token, the name,
        /// the parameter list with any default initializers and commas, an optional colon and base,
        /// the constructor token, then the body. Null tokens among these print nothing, so absent
        /// parts need no checks here.
        /// </summary>
        public int Visit(FunctionExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.Identifier);
            this.PrintToken(expression.LeftParametersParenToken);
            foreach (var parameter in expression.Parameters) {
                this.PrintToken(parameter.Token);
                this.PrintToken(parameter.AssignmentToken);
                parameter.Initializer?.Accept(this);
                this.PrintToken(parameter.CommaToken);
            }
            this.PrintToken(expression.RightParametersParenToken);
            if (expression.Base != null) {
                this.PrintToken(expression.ColonToken);
                expression.Base.Accept(this);
            }
            this.PrintToken(expression.ConstructorToken);
            expression.Body.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The keyword token comes before the nested expression, which prints its own tokens.
        /// </summary>
        public int Visit(NewExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            expression.FunctionExpression.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Keyword first, then the operand.
        /// </summary>
        public int Visit(DeleteExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            expression.Expression.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Catch and finally parts print only when present. LeftParenToken and RightParenToken here
        /// hold the parens around the catch capture and are written inside the catch part, so this
        /// node prints no wrapping parens.
        /// </summary>
        public int Visit(TryCatchFinallyExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Try.Accept(this);
            if (expression.Catch != null) {
                this.PrintToken(expression.CatchToken);
                this.PrintToken(expression.LeftParenToken);
                this.PrintToken(expression.CatchCaptureToken);
                this.PrintToken(expression.RightParenToken);
                expression.Catch.Accept(this);
            }
            if (expression.Finally != null) {
                this.PrintToken(expression.FinallyToken);
                expression.Finally.Accept(this);
            }
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Keyword, then the thrown value; no wrapping parens are printed for a throw.
        /// </summary>
        public int Visit(ThrowExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Expression.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Prints the literal's own token, then each entry as key, optional colon and value, and
        /// comma; an entry with no colon prints only its key. RightBraceToken closes the literal.
        /// </summary>
        public int Visit(StructLiteralExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            foreach (var definition in expression.Definitions) {
                // A nameof(...) key prints as written, not as its made-up string key.
                if (definition.NameOfTokens != null) {
                    foreach (var token in definition.NameOfTokens)
                        this.PrintToken(token);
                } else
                    this.PrintToken(definition.KeyToken);
                if (definition.Colon != null) {
                    this.PrintToken(definition.Colon);
                    definition.Value?.Accept(this);
                }
                this.PrintToken(definition.Comma);
            }
            this.PrintToken(expression.RightBraceToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Keyword-only statements such as break, continue and exit print just their token inside
        /// any wrapping parens, followed by the semicolon if present.
        /// </summary>
        public int Visit(BreakExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(ContinueExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The braces around the body belong to this node and are printed here, around whatever the
        /// body prints; the until token and condition follow them.
        /// </summary>
        public int Visit(DoUntilExpression expression)
        {
            this.PrintToken(expression.Token);
            this.PrintToken(expression.LeftBraceToken);
            expression.Body.Accept(this);
            this.PrintToken(expression.RightBraceToken);
            this.PrintToken(expression.UntilToken);
            expression.Conditional.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(ExitExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Initializer, condition and statement are each optional, while the semicolon token after
        /// each prints on its own, so empty header parts keep their separators. LeftParenToken and
        /// RightParenToken here are the header's parens, so no wrapping parens are printed.
        /// </summary>
        public int Visit(ForExpression expression)
        {
            this.PrintToken(expression.Token);
            this.PrintToken(expression.LeftParenToken);
            expression.Initializer?.Accept(this);
            this.PrintToken(expression.InitializerSemicolonToken);
            expression.Conditional?.Accept(this);
            this.PrintToken(expression.ConditionalSemicolonToken);
            expression.Statement?.Accept(this);
            this.PrintToken(expression.StatementSemicolonToken);
            this.PrintToken(expression.RightParenToken);
            expression.Body.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The paren tokens are the condition's parens, written around it; ThenToken prints only if
        /// present, and the else token and branch only when Else is set.
        /// </summary>
        public int Visit(IfExpression expression)
        {
            this.PrintToken(expression.Token);
            this.PrintToken(expression.LeftParenToken);
            expression.Conditional.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.ThenToken);
            expression.Then.Accept(this);
            if (expression.Else != null) {
                this.PrintToken(expression.ElseToken);
                expression.Else.Accept(this);
            }
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// As with if, the paren tokens here enclose Conditional rather than wrap the statement.
        /// </summary>
        public int Visit(RepeatExpression expression)
        {
            this.PrintToken(expression.Token);
            this.PrintToken(expression.LeftParenToken);
            expression.Conditional.Accept(this);
            this.PrintToken(expression.RightParenToken);
            expression.Body.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Body is optional, so a bare return prints only its keyword and semicolon.
        /// </summary>
        public int Visit(ReturnExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Body?.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// This node writes no parens, so any around the switch value come from that expression's
        /// own tokens. A branch may hold several labels before its body; only labels whose token is
        /// Case print an expression, other labels print just their token and colon.
        /// </summary>
        public int Visit(SwitchExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Conditional.Accept(this);
            this.PrintToken(expression.LeftBraceToken);
            foreach (var branch in expression.Branches) {
                foreach (var cond in branch.Conditionals) {
                    this.PrintToken(cond.CaseToken);
                    if (cond.CaseToken.Type == TokenType.Case)
                        cond.Expression.Accept(this);
                    this.PrintToken(cond.ColonToken);
                }
                branch.Body.Accept(this);
            }
            this.PrintToken(expression.RightBraceToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The assignment token prints only with an initializer, and each declaration's comma
        /// prints when present.
        /// </summary>
        public int Visit(VarExpression expression)
        {
            this.PrintToken(expression.Token);
            foreach (var decl in expression.Declarations) {
                this.PrintToken(decl.Token);
                if (decl.Initializer != null) {
                    this.PrintToken(decl.AssignmentToken);
                    decl.Initializer.Accept(this);
                }
                this.PrintToken(decl.CommaToken);
            }
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// No parens or braces are written here; any come from the condition's and the body's own
        /// tokens.
        /// </summary>
        public int Visit(WhileExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Conditional.Accept(this);
            expression.Body.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Same layout as while, with the captured target in place of the condition.
        /// </summary>
        public int Visit(WithExpression expression)
        {
            this.PrintToken(expression.Token);
            expression.Capture.Accept(this);
            expression.Body.Accept(this);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Each declaration prints its name, then its assign token and initializer when present,
        /// then its comma.
        /// </summary>
        public int Visit(EnumExpression expression)
        {
            this.PrintToken(expression.Token);
            this.PrintToken(expression.NameToken);
            this.PrintToken(expression.LeftBraceToken);
            for (int i = 0; i < expression.Declarations.Count; i++) {
                var decl = expression.Declarations[i];
                this.PrintToken(decl.IdentifierToken);
                this.PrintToken(decl.AssignToken);
                decl.Initializer?.Accept(this);
                this.PrintToken(decl.CommaToken);
            }
            this.PrintToken(expression.RightBraceToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(EmptyExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Left target, the opening accessor token, a required first index, then an optional comma
        /// and second index, and EndToken to close.
        /// </summary>
        public int Visit(AccessorExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.Left.Accept(this);
            this.PrintToken(expression.Token);
            expression.IndexX.Accept(this);
            this.PrintToken(expression.IndexXCommaToken);
            expression.IndexY?.Accept(this);
            this.PrintToken(expression.EndToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Unlike the accessor form, the first index is optional too, so an empty index prints only
        /// the opening and closing tokens.
        /// </summary>
        public int Visit(ArrayExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.Left.Accept(this);
            this.PrintToken(expression.Token);
            expression.IndexX?.Accept(this);
            this.PrintToken(expression.IndexXCommaToken);
            expression.IndexY?.Accept(this);
            this.PrintToken(expression.EndToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// A comma prints after element i only if CommaTokens has an entry at i. For [1, 2,] there
        /// are two commas for two elements and the trailing one is kept; for [1, 2] there is one,
        /// and the last element gets none.
        /// </summary>
        public int Visit(ArrayLiteralExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            for (int i = 0; i < expression.Expressions.Count; i++) {
                expression.Expressions[i].Accept(this);
                if (i < expression.CommaTokens.Count)
                    this.PrintToken(expression.CommaTokens[i]);
            }
            this.PrintToken(expression.EndToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Operands print around the operator token, so grouping shows only through the paren
        /// tokens the nodes carry.
        /// </summary>
        public int Visit(BinaryOperatorExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.Left.Accept(this);
            this.PrintToken(expression.Token);
            expression.Right.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// A block prints no wrapping parens, only its braces around its statements in order.
        /// </summary>
        public int Visit(BlockExpression expression)
        {
            this.PrintToken(expression.LeftBraceToken);
            foreach (var expr in expression.Expressions) {
                expr.Accept(this);
            }
            this.PrintToken(expression.RightBraceToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(BooleanExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The callee is optional; Token sits between the callee and the first argument, and comma
        /// i prints only if present, as for array literals.
        /// </summary>
        public int Visit(CallExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.FunctionExpression?.Accept(this);
            this.PrintToken(expression.Token);
            for (int i = 0; i < expression.Arguments.Count; i++) {
                expression.Arguments[i].Accept(this);
                if (i < expression.CommaTokens.Count)
                    this.PrintToken(expression.CommaTokens[i]);
            }
            this.PrintToken(expression.EndToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(IdentifierExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            // An identifier whose value is $$implicit_argument$$ prints no token of its own, yet
            // its parens and semicolon, if any, still print.
            if (expression.Token?.Value != "$$implicit_argument$$")
                this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Tokens print as stored: the leading token, every package id token, the version
        /// delimiter, every version token, then the scope token and the identifier.
        /// </summary>
        public int Visit(ScopedIdentifierExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            for (int i = 0; i < expression.PackageIdTokens.Count; i++)
                this.PrintToken(expression.PackageIdTokens[i]);
            this.PrintToken(expression.VersionDelimiter);
            for (int i = 0; i < expression.VersionTokens.Count; i++)
                this.PrintToken(expression.VersionTokens[i]);
            this.PrintToken(expression.IdentifierScopeToken);
            this.PrintToken(expression.IdentifierToken);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The macro's body is a raw token list, printed token by token with no tree walk.
        /// </summary>
        public int Visit(MacroExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.ConfigToken);
            this.PrintToken(expression.ColonToken);
            this.PrintToken(expression.NameToken);
            for (int i = 0; i < expression.BodyTokens.Count; i++)
                this.PrintToken(expression.BodyTokens[i]);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The number prints exactly as stored in its token, so the text is not reformatted.
        /// </summary>
        public int Visit(NumberExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Postfix prints the operand before its operator token; prefix, below, does the reverse.
        /// </summary>
        public int Visit(PostfixOperatorExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.Left.Accept(this);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(PrefixOperatorExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            expression.Right.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// The script's own token is written after every statement, so it closes the text and its
        /// whitespace follows the last statement.
        /// </summary>
        public int Visit(ScriptExpression expression)
        {
            foreach (var expr in expression.Expressions) {
                expr.Accept(this);
            }
            this.PrintToken(expression.Token);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// For a template, the first piece's token comes first, then each entry of
        /// TemplateExpressions in order; TokenStringBuilder adds the braces and closing quote from
        /// the token types as they arrive.
        /// </summary>
        public int Visit(StringExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            if (expression.IsTemplate) {
                this.PrintToken(expression.Token);
                for (int i = 0; i < expression.TemplateExpressions.Count; i++) {
                    expression.TemplateExpressions[i].Accept(this);
                }
            } else {
                this.PrintToken(expression.Token);
            }
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        /// <summary>
        /// Every part is optional, and a missing condition, branch or colon token prints nothing.
        /// </summary>
        public int Visit(TernaryExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            expression.Conditional?.Accept(this);
            this.PrintToken(expression.Token);
            expression.Then?.Accept(this);
            this.PrintToken(expression.ColonToken);
            expression.Else?.Accept(this);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }

        public int Visit(EndOfScriptExpression expression)
        {
            this.PrintToken(expression.LeftParenToken);
            this.PrintToken(expression.Token);
            this.PrintToken(expression.RightParenToken);
            this.PrintToken(expression.TerminatingSemicolon);
            return 0;
        }
    }
}
