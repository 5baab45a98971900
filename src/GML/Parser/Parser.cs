/*
 * The Pratt parser. It reads the tokenizer's stream through a one-token lookahead and builds the
 * tree with the parselets: a prefix parselet starts an expression from its first token, and an
 * infix parselet extends the expression on its left while its precedence is above the level the
 * caller asked for. Statements come first: a statement parselet (var, if, return, ...) reads a
 * statement from its keyword, and anything else is an expression, which an assignment operator
 * may then extend. Every token read is kept in the tree, each with the whitespace and comments
 * before it, so ReprintBuilder gives back the text as written.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Parselets;
using DalroMex.Feather.GML.Parser.Parselets.Statements;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser
{
    public sealed class Parser
    {
        private readonly IEnumerator<Token> tokens;

        /// <summary>
        /// The next token, read from the tokenizer on first need; null when it has not been read.
        /// The end-of-stream token, once read, stays here: taking it does not move on, so every
        /// reader past the end gets that one token, with the trailing whitespace on it.
        /// </summary>
        private Token next;

        /// <summary>
        /// Messages of the parselets (a bad number, a new line within a string, ...). A missing
        /// expected token is not reported here: Take throws FatalParserException, and the caller
        /// turns it into a GM1100 message.
        /// </summary>
        public LintMessageCollection LintMessages { get; }

        public Parser(Tokenizer tokenizer, LintMessageCollection lintMessages)
        {
            if (tokenizer == null)
                throw new ArgumentNullException(nameof(tokenizer));

            LintMessages = lintMessages ?? throw new ArgumentNullException(nameof(lintMessages));
            tokens = tokenizer.GetEnumerator();
        }

        #region Tokens

        public Token Peek()
        {
            if (next == null)
            {
                // The tokenizer yields EndOfStream without end, so this only fails on a broken
                // stream.
                if (!tokens.MoveNext())
                    throw new InvalidOperationException("The token stream ended without an end-of-stream token.");

                next = tokens.Current;
            }

            return next;
        }

        public bool Match(TokenType type)
        {
            return Peek().Type == type;
        }

        public Token Take()
        {
            Token token = Peek();
            if (token.Type != TokenType.EndOfStream)
                next = null;

            return token;
        }

        /// <summary>
        /// Takes the next token, which must be of the given type; otherwise nothing is taken and
        /// FatalParserException is thrown at the token found instead.
        /// </summary>
        public Token Take(TokenType type)
        {
            Token token = Peek();
            if (token.Type != type)
                throw new FatalParserException("Expected {0} but found {1} instead.", token, type.GetDescription(), Describe(token));

            return Take();
        }

        /// <summary>
        /// Takes the next token only when it is of the given type; null otherwise.
        /// </summary>
        public Token MatchAndTakeToken(TokenType type)
        {
            return Match(type) ? Take() : null;
        }

        private static string Describe(Token token)
        {
            // An Error token's text tells more than its "<Error>" description.
            return token.Type == TokenType.Error ? $"'{token.Value}'" : token.ToString();
        }

        #endregion

        #region Script, blocks and statements

        /// <summary>
        /// Reads statements up to the end of the stream. The script's Token is the end-of-stream
        /// token, which carries the whitespace and comments after the last statement.
        /// </summary>
        public ScriptExpression ParseScript()
        {
            var expressions = new List<Expression>();
            while (!Match(TokenType.EndOfStream))
                expressions.Add(ParseBlock(false));

            return new ScriptExpression(Take(TokenType.EndOfStream), expressions);
        }

        /// <summary>
        /// Reads a braced block, whose statements are read one by one as by ParseBlock(false). With
        /// requireBraces false and no '{' next, it reads one statement instead: an expression
        /// statement (a call, an assignment, a function, ...) stands alone, and a statement read
        /// by a statement parselet stands in a BlockExpression without braces whose Token is the
        /// statement's keyword.
        /// </summary>
        public Expression ParseBlock(bool requireBraces)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            Token token = Peek();
            if (!requireBraces && token.Type != TokenType.LeftBrace)
            {
                Expression statement = ParseStatement(true);
                if (!PrefixStatementParselets.ContainsKey(token.Type))
                    return statement;

                return new BlockExpression(token, new[] { statement });
            }

            Token leftBrace = Take(TokenType.LeftBrace);
            var expressions = new List<Expression>();
            while (!Match(TokenType.RightBrace) && !Match(TokenType.EndOfStream))
                expressions.Add(ParseBlock(false));

            Token rightBrace = Take(TokenType.RightBrace);

            return new BlockExpression(leftBrace, expressions) { LeftBraceToken = leftBrace, RightBraceToken = rightBrace };
        }

        /// <summary>
        /// Reads one statement: a braced block, a statement of a statement parselet, or an
        /// expression that an assignment operator may extend. With takeSemicolon, a ';' right
        /// after it is kept as its TerminatingSemicolon (an empty statement is the ';' itself).
        /// </summary>
        public Expression ParseStatement(bool takeSemicolon)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            Token token = Peek();
            Expression statement;
            if (token.Type == TokenType.LeftBrace)
            {
                statement = ParseBlock(true);
            }
            else if (PrefixStatementParselets.TryGetValue(token.Type, out IPrefixStatementParselet prefix))
            {
                statement = prefix.Parse(this, Take());
            }
            else
            {
                // '=' is not a comparison here, so that it is left for the assignment.
                statement = ParseExpression(0, false);

                Token op = Peek();
                if (InfixStatementParselets.TryGetValue(op.Type, out IInfixStatementParselet infix))
                    statement = infix.Parse(this, statement, Take());
            }

            if (takeSemicolon && statement is not EmptyExpression)
                statement.TerminatingSemicolon = MatchAndTakeToken(TokenType.Semicolon);

            return statement;
        }

        #endregion

        #region Expressions

        /// <summary>
        /// Reads an expression whose infix operators all have a precedence above the given one.
        /// With assignIsEquality, a '=' is read as the comparison '==' (as in "if (a = b)");
        /// without it, a '=' ends the expression.
        /// </summary>
        public Expression ParseExpression(int precedence = 0, bool assignIsEquality = true)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();

            Token token = Take();
            if (!PrefixExpressionParselets.TryGetValue(token.Type, out IPrefixExpressionParselet prefix))
                throw new FatalParserException("Unexpected {0}.", token, Describe(token));

            Expression left = prefix.Parse(this, token);

            while (true)
            {
                IInfixExpressionParselet infix = GetInfixParselet(Peek().Type, assignIsEquality);
                if (infix == null || infix.Precedence <= precedence)
                    break;

                left = infix.Parse(this, left, Take());
            }

            return left;
        }

        private static IInfixExpressionParselet GetInfixParselet(TokenType type, bool assignIsEquality)
        {
            if (type == TokenType.Assign)
                return assignIsEquality ? AssignAsEqualityParselet : null;

            return InfixExpressionParselets.TryGetValue(type, out IInfixExpressionParselet infix) ? infix : null;
        }

        #endregion

        #region Parselet table

        /// <summary>
        /// Starts of statements that are not expressions.
        /// </summary>
        private static readonly Dictionary<TokenType, IPrefixStatementParselet> PrefixStatementParselets = new()
        {
            { TokenType.Var, new VarParselet() },
            { TokenType.GlobalVar, new VarParselet() },
            { TokenType.Static, new VarParselet() },
            { TokenType.Enum, new EnumParselet() },
            { TokenType.Macro, new MacroParselet() },
            { TokenType.Return, new ReturnParselet() },
            { TokenType.If, new IfParselet() },
            { TokenType.For, new ForParselet() },
            { TokenType.While, new WhileParselet() },
            { TokenType.With, new WithParselet() },
            { TokenType.Repeat, new RepeatParselet() },
            { TokenType.Do, new DoUntilParselet() },
            { TokenType.Continue, new ContinueParselet() },
            { TokenType.Break, new BreakParselet() },
            { TokenType.Exit, new ExitParselet() },
            { TokenType.Switch, new SwitchParselet() },
            { TokenType.Try, new TryCatchFinallyParselet() },
            { TokenType.Throw, new ThrowParselet() },
            { TokenType.Semicolon, new EmptyParselet() },
        };

        /// <summary>
        /// Operators that may follow the expression a statement starts with.
        /// </summary>
        private static readonly Dictionary<TokenType, IInfixStatementParselet> InfixStatementParselets = new()
        {
            { TokenType.Assign, new AssignmentOperatorParselet() },
            { TokenType.AddAssign, new AssignmentOperatorParselet() },
            { TokenType.SubAssign, new AssignmentOperatorParselet() },
            { TokenType.MulAssign, new AssignmentOperatorParselet() },
            { TokenType.DivAssign, new AssignmentOperatorParselet() },
            { TokenType.ModAssign, new AssignmentOperatorParselet() },
            { TokenType.BitLeftShiftAssign, new AssignmentOperatorParselet() },
            { TokenType.BitRightShiftAssign, new AssignmentOperatorParselet() },
            { TokenType.NullishCoalesceAssign, new AssignmentOperatorParselet() },
            { TokenType.BitOrAssign, new AssignmentOperatorParselet() },
            { TokenType.BitAndAssign, new AssignmentOperatorParselet() },
            { TokenType.BitXorAssign, new AssignmentOperatorParselet() },
        };

        private static readonly Dictionary<TokenType, IPrefixExpressionParselet> PrefixExpressionParselets = new()
        {
            { TokenType.Identifier, new IdentifierParselet() },
            { TokenType.Number, new NumberParselet() },
            { TokenType.String, new StringParselet() },
            { TokenType.LiteralStringDouble, new StringParselet() },
            { TokenType.LiteralStringSingle, new StringParselet() },
            { TokenType.TemplateString, new TemplateStringParselet() },
            { TokenType.True, new BooleanParselet() },
            { TokenType.False, new BooleanParselet() },
            { TokenType.LeftParen, new GroupParselet() },
            { TokenType.LeftSquare, new ArrayLiteralParselet() },
            { TokenType.LeftBrace, new StructLiteralParselet() },
            { TokenType.Function, new FunctionParselet() },
            { TokenType.New, new NewParselet() },
            { TokenType.Delete, new DeleteParselet() },
            { TokenType.Scope, new ScopedIdentifierParselet() },
            { TokenType.Add, new PrefixOperatorParselet(PrecedenceTable.Unary) },
            { TokenType.Subtract, new PrefixOperatorParselet(PrecedenceTable.Unary) },
            { TokenType.Not, new PrefixOperatorParselet(PrecedenceTable.Unary) },
            { TokenType.BitNot, new PrefixOperatorParselet(PrecedenceTable.Unary) },
            { TokenType.Increment, new PrefixOperatorParselet(PrecedenceTable.PrefixIncrement) },
            { TokenType.Decrement, new PrefixOperatorParselet(PrecedenceTable.PrefixIncrement) },
        };

        private static readonly Dictionary<TokenType, IInfixExpressionParselet> InfixExpressionParselets = new()
        {
            { TokenType.Dot, new BinaryOperatorParselet(PrecedenceTable.Dot) },
            { TokenType.LeftParen, new CallParselet() },
            { TokenType.LeftSquare, new ArrayParselet() },
            { TokenType.AccessorList, new AccessorParselet() },
            { TokenType.AccessorMap, new AccessorParselet() },
            { TokenType.AccessorGrid, new AccessorParselet() },
            { TokenType.AccessorArray, new AccessorParselet() },
            { TokenType.AccessorStruct, new AccessorParselet() },
            { TokenType.Increment, new PostfixOperatorParselet(PrecedenceTable.PostfixIncrement) },
            { TokenType.Decrement, new PostfixOperatorParselet(PrecedenceTable.PostfixIncrement) },
            { TokenType.Multiply, new BinaryOperatorParselet(PrecedenceTable.Multiplication) },
            { TokenType.Divide, new BinaryOperatorParselet(PrecedenceTable.Division) },
            { TokenType.Modulo, new BinaryOperatorParselet(PrecedenceTable.Modulo) },
            { TokenType.Add, new BinaryOperatorParselet(PrecedenceTable.Addition) },
            { TokenType.Subtract, new BinaryOperatorParselet(PrecedenceTable.Subtraction) },
            { TokenType.BitLeftShift, new BinaryOperatorParselet(PrecedenceTable.BitLeftShift) },
            { TokenType.BitRightShift, new BinaryOperatorParselet(PrecedenceTable.BitRightShift) },
            { TokenType.BitXor, new BinaryOperatorParselet(PrecedenceTable.BitXor) },
            { TokenType.BitAnd, new BinaryOperatorParselet(PrecedenceTable.BitAnd) },
            { TokenType.BitOr, new BinaryOperatorParselet(PrecedenceTable.BitOr) },
            { TokenType.LesserThan, new BinaryOperatorParselet(PrecedenceTable.LesserThan) },
            { TokenType.GreaterThan, new BinaryOperatorParselet(PrecedenceTable.GreaterThan) },
            { TokenType.LesserThanOrEqual, new BinaryOperatorParselet(PrecedenceTable.LesserThanOrEqual) },
            { TokenType.GreaterThanOrEqual, new BinaryOperatorParselet(PrecedenceTable.GreaterThanOrEqual) },
            { TokenType.EqualTo, new BinaryOperatorParselet(PrecedenceTable.EqualsTo) },
            { TokenType.NotEqualTo, new BinaryOperatorParselet(PrecedenceTable.NotEqualsTo) },
            { TokenType.ConditionalXor, new BinaryOperatorParselet(PrecedenceTable.ConditionalXor) },
            { TokenType.ConditionalAnd, new BinaryOperatorParselet(PrecedenceTable.ConditionalAnd) },
            { TokenType.ConditionalOr, new BinaryOperatorParselet(PrecedenceTable.ConditionalOr) },
            { TokenType.NullishCoalesce, new BinaryOperatorParselet(PrecedenceTable.NullishCoalesce) },
            { TokenType.Ternary, new TernaryParselet() },
        };

        /// <summary>
        /// '=' read as '==' where assignIsEquality allows it; BinaryOperatorParselet retypes the
        /// token to EqualTo.
        /// </summary>
        private static readonly IInfixExpressionParselet AssignAsEqualityParselet = new BinaryOperatorParselet(PrecedenceTable.EqualsTo);

        #endregion
    }
}
