/*
 * Turns a parsed expression tree, or a raw token sequence, back into source text. Each Visit
 * prints a node's tokens and visits its children in source order. Every token adds its leading
 * whitespace and then its value to one shared StringBuilder, so an unchanged tree reprints its
 * original layout. Missing tokens are null and print nothing, which lets the visits pass optional
 * tokens straight to PrintToken. Every Visit returns 0, and the text is read back through
 * ToString.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BinaryExpression = DalroMex.Feather.GML.Parser.Expressions.BinaryOperatorExpression;
using Expression = DalroMex.Feather.GML.Parser.Expressions.Expression;
using StringExpression = DalroMex.Feather.GML.Parser.Expressions.StringExpression;
using SwitchExpression = DalroMex.Feather.GML.Parser.Expressions.Statements.SwitchExpression;

namespace DalroMex.Feather.GML.Rewriting
{
  /// <summary>
  /// Instances are created only by Build(Expression) through the private constructor, and each one
  /// gathers the text of a single tree.
  /// </summary>
  public sealed class ReprintBuilder : IExpressionVisitor<int>
  {
    private readonly StringBuilder builder;

    private ReprintBuilder()
    {
      builder = new();
    }

    public override string ToString()
    {
      return builder.ToString();
    }

    private void PrintToken(Token token)
    {
      PrintToken(token, builder);
    }

    /// <summary>
    /// Prints tokens in order up to the first EndOfStream or MacroTerminator token. That token is
    /// not printed, and everything after it is dropped.
    /// </summary>
    public static string Build(IEnumerable<Token> tokens)
    {
      var builder = new StringBuilder();
      foreach(var token in tokens) {
        if (token.Type == TokenType.EndOfStream) {
          break;
        }
        else if(token.Type == TokenType.MacroTerminator) {
          break;
        }
        PrintToken(token, builder);
      }
      return builder.ToString();
    }

    public static string Build(Expression expr)
    {
      var builder = new ReprintBuilder();
      expr.Accept(builder);
      return builder.ToString();
    }

    /// <summary>
    /// Appends a token's leading whitespace, then its value. A null token appends nothing, and a
    /// token with a null Value appends only its whitespace. String tokens get quotes around the
    /// stored value: String as "value", LiteralStringDouble as @"value" and LiteralStringSingle as
    /// @'value'. For example, a String token with one space of whitespace and value hi appends a
    /// space and then "hi". All other token types append their value unchanged.
    /// </summary>
    private static void PrintToken(Token token, StringBuilder builder)
    {
      if (builder == null)
      {
        throw new ArgumentNullException("builder");
      }
      if (token == null)
      {
        return;
      }
      if (token.Whitespace != null)
      {
        builder.Append(token.Whitespace);
      }
      if (token.Value != null)
      {
        if (token.Type == TokenType.LiteralStringDouble)
        {
          builder.Append("@\"");
        }
        else if (token.Type == TokenType.LiteralStringSingle)
        {
          builder.Append("@'");
        }
        else if (token.Type == TokenType.String)
        {
          builder.Append('"');
        }
        builder.Append(token.Value);
        if (token.Type is TokenType.String or TokenType.LiteralStringDouble)
        {
          builder.Append('"');
        }
        else if (token.Type == TokenType.LiteralStringSingle)
        {
          builder.Append('\'');
        }
      }
    }

    /// <summary>
    /// Order after the wrapping parenthesis: keyword token, optional name, then the parameter list.
    /// Each parameter prints its name, optional default and its own following comma. The colon and
    /// base call print only when a base exists, followed by the constructor token if present and
    /// then the body.
    /// </summary>
    public int Visit(FunctionExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.Identifier);
      PrintToken(expression.LeftParametersParenToken);
      foreach (FunctionExpression.Parameter parameter in expression.Parameters)
      {
        PrintToken(parameter.Token);
        PrintToken(parameter.AssignmentToken);
        parameter.Initializer?.Accept(this);
        PrintToken(parameter.CommaToken);
      }
      PrintToken(expression.RightParametersParenToken);
      if(expression.Base is not null) {
        PrintToken(expression.ColonToken);
        expression.Base.Accept(this);
      }
      PrintToken(expression.ConstructorToken);
      expression.Body.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// The call after the keyword is printed by visiting FunctionExpression, which prints its own
    /// arguments and brackets.
    /// </summary>
    public int Visit(Parser.Expressions.Statements.NewExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      expression.FunctionExpression.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(DeleteExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      expression.Expression.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Here LeftParenToken and RightParenToken belong to the catch clause and enclose the capture
    /// name, not the whole statement. They print only when a catch block exists, and the finally
    /// part prints only when present.
    /// </summary>
    public int Visit(TryCatchFinallyExpression expression)
    {
      PrintToken(expression.Token);
      expression.Try.Accept(this);
      if(expression.Catch is not null) {
        PrintToken(expression.CatchToken);
        PrintToken(expression.LeftParenToken);
        PrintToken(expression.CatchCaptureToken);
        PrintToken(expression.RightParenToken);
        expression.Catch.Accept(this);
      }
      if (expression.Finally is not null) {
        PrintToken(expression.FinallyToken);
        expression.Finally.Accept(this);
      }
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// A throw prints no wrapping parentheses of its own, only the keyword, the thrown value and
    /// the semicolon.
    /// </summary>
    public int Visit(ThrowExpression expression)
    {
      PrintToken(expression.Token);
      expression.Expression.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Token opens the literal and RightBraceToken closes it. A key without a colon prints alone;
    /// with a colon, the value prints only if present. Each entry prints its own trailing comma, if
    /// it has one.
    /// </summary>
    public int Visit(StructLiteralExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      foreach(var definition in expression.Definitions) {
        PrintToken(definition.KeyToken);
        if(definition.Colon is not null) {
          PrintToken(definition.Colon);
          definition.Value?.Accept(this);
        }
        PrintToken(definition.Comma);
      }
      PrintToken(expression.RightBraceToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// A keyword-only statement, framed by its optional parentheses and semicolon; continue and
    /// exit below follow the same shape.
    /// </summary>
    public int Visit(BreakExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(ContinueExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// The braces around the body are the do node's own tokens and print here, before UntilToken
    /// and the condition.
    /// </summary>
    public int Visit(DoUntilExpression expression)
    {
      PrintToken(expression.Token);
      PrintToken(expression.LeftBraceToken);
      expression.Body.Accept(this);
      PrintToken(expression.RightBraceToken);
      PrintToken(expression.UntilToken);
      expression.Conditional.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(ExitExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Each of the three header clauses is optional, and the semicolons print whenever the node
    /// kept them, so an empty header reprints as for (;;).
    /// </summary>
    public int Visit(ForExpression expression)
    {
      PrintToken(expression.Token);
      PrintToken(expression.LeftParenToken);
      expression.Initializer?.Accept(this);
      PrintToken(expression.InitializerSemicolonToken);
      expression.Conditional?.Accept(this);
      PrintToken(expression.ConditionalSemicolonToken);
      expression.Statement?.Accept(this);
      PrintToken(expression.StatementSemicolonToken);
      PrintToken(expression.RightParenToken);
      expression.Body.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// ThenToken is optional. ElseToken and the else branch print only when an else branch exists.
    /// </summary>
    public int Visit(IfExpression expression)
    {
      PrintToken(expression.Token);
      PrintToken(expression.LeftParenToken);
      expression.Conditional.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.ThenToken);
      expression.Then.Accept(this);
      if(expression.Else is not null) {
        PrintToken(expression.ElseToken);
        expression.Else.Accept(this);
      }
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Unlike while and with, repeat prints its own parentheses around the count expression.
    /// </summary>
    public int Visit(RepeatExpression expression)
    {
      PrintToken(expression.Token);
      PrintToken(expression.LeftParenToken);
      expression.Conditional.Accept(this);
      PrintToken(expression.RightParenToken);

      expression.Body.Accept(this);
      PrintToken(expression.TerminatingSemicolon);

      return 0;
    }

    /// <summary>
    /// The returned value is optional, so a bare return prints just the keyword and the semicolon.
    /// </summary>
    public int Visit(ReturnExpression expression)
    {
      PrintToken(expression.Token);
      expression.Body?.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Each branch can carry several stacked labels before one body. Only a label whose token type
    /// is Case prints an expression; any other label prints just its token and colon. CaseToken
    /// must not be null, since its Type is read.
    /// </summary>
    public int Visit(SwitchExpression expression)
    {
      PrintToken(expression.Token);
      expression.Conditional.Accept(this);
      PrintToken(expression.LeftBraceToken);
      foreach (SwitchExpression.Branch branch in expression.Branches)
      {
        foreach (SwitchExpression.BranchConditional conditional in branch.Conditionals)
        {
          PrintToken(conditional.CaseToken);
          if(conditional.CaseToken.Type == TokenType.Case) {
            conditional.Expression.Accept(this);
          }
          PrintToken(conditional.ColonToken);
        }
        branch.Body.Accept(this);
      }
      PrintToken(expression.RightBraceToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Each declaration prints its name, then the assignment and initializer only when an
    /// initializer exists, then its own trailing comma if it has one.
    /// </summary>
    public int Visit(VarExpression expression)
    {
      PrintToken(expression.Token);
      foreach (VarExpression.Declaration declaration in expression.Declarations)
      {
        PrintToken(declaration.Token);
        if(declaration.Initializer is not null) {
          PrintToken(declaration.AssignmentToken);
          declaration.Initializer.Accept(this);
        }
        PrintToken(declaration.CommaToken);
      }
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// No parentheses of its own: parentheses written around the condition reprint only if the
    /// condition expression carries them as its wrapping tokens.
    /// </summary>
    public int Visit(WhileExpression expression)
    {
      PrintToken(expression.Token);

      expression.Conditional.Accept(this);
      expression.Body.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Same shape as while: any parentheses around the captured expression come from that
    /// expression's own wrapping tokens.
    /// </summary>
    public int Visit(WithExpression expression)
    {
      PrintToken(expression.Token);

      expression.Capture.Accept(this);
      expression.Body.Accept(this);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Each enum member prints its name, then an optional assignment and value, then its own comma,
    /// all inside the enum's braces.
    /// </summary>
    public int Visit(EnumExpression expression)
    {
      PrintToken(expression.Token);
      PrintToken(expression.NameToken);
      PrintToken(expression.LeftBraceToken);
      for(int i = 0; i < expression.Declarations.Count; i++)
      {
        EnumExpression.Declaration declaration = expression.Declarations[i];
        PrintToken(declaration.IdentifierToken);
        PrintToken(declaration.AssignToken);
        declaration.Initializer?.Accept(this);
        PrintToken(declaration.CommaToken);
      }
      PrintToken(expression.RightBraceToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// An empty statement prints only whatever tokens it kept, typically just whitespace and a
    /// semicolon.
    /// </summary>
    public int Visit(EmptyExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// IndexX is required here, but it is optional in the array visit below. IndexXCommaToken
    /// separates a second index, and EndToken closes the bracket.
    /// </summary>
    public int Visit(AccessorExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.Left.Accept(this);
      PrintToken(expression.Token);
      expression.IndexX.Accept(this);
      PrintToken(expression.IndexXCommaToken);
      expression.IndexY?.Accept(this);
      PrintToken(expression.EndToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// IndexX may be null here, so brackets with nothing between them reprint as they were.
    /// </summary>
    public int Visit(ArrayExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.Left.Accept(this);
      PrintToken(expression.Token);
      expression.IndexX?.Accept(this);
      PrintToken(expression.IndexXCommaToken);
      expression.IndexY?.Accept(this);
      PrintToken(expression.EndToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Elements and commas are paired by index: comma i prints after element i only if it exists.
    /// For [1, 2, 3] with two commas, elements 0 and 1 get commas and element 2 gets none. A
    /// trailing comma prints when there are as many commas as elements. Commas beyond the element
    /// count never print.
    /// </summary>
    public int Visit(ArrayLiteralExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      for (int i = 0; i < expression.Expressions.Count; i++)
      {
        expression.Expressions[i].Accept(this);
        if (i < expression.CommaTokens.Count)
        {
          PrintToken(expression.CommaTokens[i]);
        }
      }
      PrintToken(expression.EndToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// No parentheses are added around operands, so grouping reprints only through the parentheses
    /// stored on the nodes themselves.
    /// </summary>
    public int Visit(BinaryExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.Left.Accept(this);
      PrintToken(expression.Token);
      expression.Right.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// The braces are the block's own tokens; each statement inside prints its own whitespace and
    /// semicolon.
    /// </summary>
    public int Visit(BlockExpression expression)
    {
      PrintToken(expression.LeftBraceToken);
      foreach (Expression expr in expression.Expressions)
      {
        expr.Accept(this);
      }
      PrintToken(expression.RightBraceToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(BooleanExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// FunctionExpression is optional. Token opens the argument list and EndToken closes it, and
    /// commas are paired with arguments by index, as in array literals.
    /// </summary>
    public int Visit(CallExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.FunctionExpression?.Accept(this);
      PrintToken(expression.Token);
      for (int i = 0; i < expression.Arguments.Count; i++)
      {
        expression.Arguments[i].Accept(this);
        if (i < expression.CommaTokens.Count)
        {
          PrintToken(expression.CommaTokens[i]);
        }
      }
      PrintToken(expression.EndToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// An identifier whose token value is $$implicit_argument$$ prints only its wrapping tokens and
    /// adds no text of its own. A null Token also prints nothing, because PrintToken ignores null.
    /// </summary>
    public int Visit(IdentifierExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      if(expression.Token?.Value != "$$implicit_argument$$") {
        PrintToken(expression.Token);
      }
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(ScopedIdentifierExpression expression)
    {
      // Starts with LeftParenToken and LeftBraceToken and ends with RightParenToken. This order
      // must stay as it is for round-trip output.
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.LeftBraceToken);
      PrintToken(expression.Token);
      // The package id tokens, version delimiter and version tokens print verbatim in order,
      // before the scope token and the identifier. Empty lists and null tokens add nothing.
      for (int i = 0; i < expression.PackageIdTokens.Count; i++)
      {
        PrintToken(expression.PackageIdTokens[i]);
      }
      PrintToken(expression.VersionDelimiter);
      for(int i = 0; i < expression.VersionTokens.Count; i++)
      {
        PrintToken(expression.VersionTokens[i]);
      }
      PrintToken(expression.IdentifierScopeToken);
      PrintToken(expression.IdentifierToken);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(Parser.Expressions.Statements.MacroExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.ConfigToken);
      PrintToken(expression.ColonToken);
      PrintToken(expression.NameToken);
      // Body tokens print one by one with their own whitespace, without being parsed as
      // expressions.
      for(int i = 0; i < expression.BodyTokens.Count; i++)
      {
        PrintToken(expression.BodyTokens[i]);
      }
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }


    public int Visit(NumberExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(PostfixOperatorExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.Left.Accept(this);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(PrefixOperatorExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      expression.Right.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// A script has no wrapping parentheses. Its own token prints after all statements, so any
    /// whitespace that token carries ends up at the end of the output.
    /// </summary>
    public int Visit(ScriptExpression expression)
    {
      foreach (Expression expr in expression.Expressions)
      {
        expr.Accept(this);
      }
      PrintToken(expression.Token);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    public int Visit(StringExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      // Template strings are written by hand rather than through PrintToken, since PrintToken
      // would quote the value as a plain string.
      if (expression.IsTemplate) {
        var token = expression.Token;
        if (token.Whitespace != null) {
          builder.Append(token.Whitespace);
        }
        builder.Append("$\"");
        builder.Append(token.Value);
        // The token value holds the text before the first part. A plain StringExpression part
        // appends only its raw value, without whitespace or quotes; any other part is visited
        // inside braces. For token value a followed by identifier x and string part b, the output
        // is $"a{x}b".
        for(int i = 0; i < expression.TemplateExpressions.Count; i++) {
          var expr = expression.TemplateExpressions[i];
          if (expr is StringExpression) {
            builder.Append(expr.Token.Value);
          }
          else {
            builder.Append('{');
            expr.Accept(this);
            builder.Append('}');
          }
        }
        builder.Append("\"");
      }
      else {
        PrintToken(expression.Token);
      }
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Every part of a conditional expression is optional, so an incomplete ternary reprints
    /// whatever pieces the node holds.
    /// </summary>
    public int Visit(TernaryExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      expression.Conditional?.Accept(this);
      PrintToken(expression.Token);
      expression.Then?.Accept(this);
      PrintToken(expression.ColonToken);
      expression.Else?.Accept(this);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }

    /// <summary>
    /// Marks the end of a script; it prints its own token with that token's whitespace and its
    /// optional framing.
    /// </summary>
    public int Visit(EndOfScriptExpression expression)
    {
      PrintToken(expression.LeftParenToken);
      PrintToken(expression.Token);
      PrintToken(expression.RightParenToken);
      PrintToken(expression.TerminatingSemicolon);
      return 0;
    }
  }
}
