/*
 * Builds syntax trees from source text, and builds replacement trees from templates that refer to
 * parts of an existing node. Build tokenizes and parses the text as a script and returns its first
 * expression. BuildFrom turns each {Name} placeholder into a unique identifier and parses the
 * result with Build. It then gives the new root the old node's leading whitespace and wrapping
 * tokens. Finally it walks the tree with BuildFromRewriter, which swaps each placeholder
 * identifier for the expression it stands for.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DalroMex.Feather.GML.Rewriting
{
  public static class AstBuilder
  {
    public static Expression Build(string contents, SolbeTec.Resources.ResourceBase resourceId)
    {
      if (contents == null) throw new ArgumentNullException(nameof(contents));
      if (resourceId == null) throw new ArgumentException("Resource ID cannot be empty");

      // Lint messages from tokenizing and parsing go into this local collection and are not
      // returned. Only the first top-level expression is returned, and anything parsed after it is
      // dropped.
      var messages = new LintMessageCollection(null);
      var tokenizer = new Tokenizer(contents, resourceId, messages, null);
      var parser = new Parser.Parser(tokenizer, messages);
      var script = parser.ParseScript();
      return script.Expressions[0];
    }
    public static Expression BuildFrom(string contents, Expression expression, Dictionary<string, Expression> mixins = null) {
      if(contents == null) throw new ArgumentNullException(nameof(contents));
      if(expression == null) throw new ArgumentNullException(nameof(expression));
      var resolvements = new Dictionary<string, Expression>(StringComparer.OrdinalIgnoreCase);
      if (mixins is not null) {
        foreach (var kv in mixins) {
          // For example, a mixin key of value becomes the identifier __FEATHER_AST_VALUE__, and
          // every {value} in contents is replaced by it before parsing. The regex match is
          // case-sensitive, so {Value} would be left as it is.
          var key = $"__FEATHER_AST_{kv.Key.ToUpperInvariant()}__";
          contents = Regex.Replace(contents, $@"\{{{kv.Key}\}}", key);
          resolvements.Add(key, kv.Value);
        }
      }
      // Every public property of the node whose type is Expression or derives from it becomes a
      // placeholder in the same way. For a node with Left and Right properties, the text {Right} +
      // {Left} swaps its operands. Keys are uppercased and the dictionary ignores case, so a mixin
      // key that matches a property name makes Add throw.
      foreach (var property in expression.GetType().GetProperties().Where(x => typeof(Expression).IsAssignableFrom(x.PropertyType))) {
        var key = $"__FEATHER_AST_{property.Name.ToUpperInvariant()}__";
        contents = Regex.Replace(contents, $@"\{{{property.Name}\}}", key);
        resolvements.Add(key, (Expression)property.GetValue(expression));
      }
      var @new = Build(contents, expression.Token.Resource);
      // The new root takes the old node's leading whitespace, parentheses, braces and semicolon,
      // so the layout around the replaced node reprints unchanged.
      @new.Token.Whitespace = @new.Token.Whitespace.Insert(0, expression.Token.Whitespace);
      @new.LeftParenToken = expression.LeftParenToken;
      @new.RightParenToken = expression.RightParenToken;
      @new.LeftBraceToken = expression.LeftBraceToken;
      @new.RightBraceToken = expression.RightBraceToken;
      @new.TerminatingSemicolon = expression.TerminatingSemicolon;
      return @new.Accept(new BuildFromRewriter(resolvements));
    }

    private sealed class BuildFromRewriter : RewriteVisitor
    {
      public BuildFromRewriter(Dictionary<string, Expression> resolvements) {
        if(resolvements is null) throw new ArgumentNullException(nameof(resolvements));
        this.resolvements = resolvements;
      }

      private readonly Dictionary<string, Expression> resolvements;
      /// <summary>
      /// Only identifiers whose text matches a placeholder key, ignoring case, are replaced. The
      /// substituted expression gets the placeholder's parentheses, braces and semicolon in place
      /// of its own, and all other identifiers go to the base rewriter.
      /// </summary>
      public override Expression Visit(IdentifierExpression expression) {
        if(resolvements.TryGetValue(expression.Value, out var re)) {
          re.LeftParenToken = expression.LeftParenToken;
          re.RightParenToken = expression.RightParenToken;
          re.LeftBraceToken = expression.LeftBraceToken;
          re.RightBraceToken = expression.RightBraceToken;
          re.TerminatingSemicolon = expression.TerminatingSemicolon;
          return re;
        }
        return base.Visit(expression);
      }
    }
  }
}
