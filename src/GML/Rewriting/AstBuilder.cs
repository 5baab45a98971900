/*
 * Builds syntax trees from source text. Build tokenizes and parses a string and returns the
 * script's first expression. BuildFrom takes template text in which {Name} placeholders stand for
 * subtrees, taken from the mixins and from the Expression-typed public properties of a given node.
 * It swaps each placeholder for an identifier, parses the text, copies the node's leading
 * whitespace and delimiters onto the result, and has BuildFromRewriter put the stored subtrees
 * back where those identifiers stand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Rewriting
{
    public static class AstBuilder
    {
        public static Expression Build(string contents, SolbeTec.Resources.ResourceBase resourceId)
        {
            if (contents == null)
                throw new ArgumentNullException("contents");
            if (resourceId == null)
                throw new ArgumentException("Resource ID cannot be empty");
            // Lint messages from tokenizing and parsing go into this local collection and are not
            // returned.
            var messages = new LintMessageCollection();
            var tokenizer = new Tokenizer(contents, resourceId, messages);
            var parser = new Parser.Parser(tokenizer, messages);
            // Only the first top-level expression is returned; any later statements in the text
            // are dropped.
            return parser.ParseScript().Expressions[0];
        }

        public static Expression BuildFrom(string contents, Expression expression, Dictionary<string, Expression> mixins = null)
        {
            if (contents == null)
                throw new ArgumentNullException("contents");
            if (expression == null)
                throw new ArgumentNullException("expression");

            var resolvements = new Dictionary<string, Expression>(StringComparer.OrdinalIgnoreCase);
            if (mixins != null) {
                foreach (var kvp in mixins) {
                    // The placeholder in the text must match the key's case, since this
                    // Regex.Replace is case-sensitive, while lookups of the produced identifier
                    // ignore case. For key cond, {cond} becomes __FEATHER_AST_COND__.
                    var lookup = String.Format("__FEATHER_AST_{0}__", kvp.Key.ToUpperInvariant());
                    contents = Regex.Replace(contents, String.Format(@"\{{{0}\}}", kvp.Key), lookup);
                    // Add throws if two keys map to the same identifier, for example two mixin
                    // keys differing only in case, or a mixin named like one of the node's
                    // properties.
                    resolvements.Add(lookup, kvp.Value);
                }
            }
            var ctx = expression.GetType();
            foreach (var property in ctx.GetProperties().Where(x => typeof(Expression).IsAssignableFrom(x.PropertyType))) {
                var lookup = String.Format("__FEATHER_AST_{0}__", property.Name.ToUpperInvariant());
                contents = Regex.Replace(contents, String.Format(@"\{{{0}\}}", property.Name), lookup);
                resolvements.Add(lookup, (Expression)property.GetValue(expression));
            }
            // Parsing reuses the node's own resource, and Build throws if that resource is null.
            var built = Build(contents, expression.Token.Resource);
            // Prepending the node's leading whitespace lets the result sit where the node stood
            // once reprinted.
            built.Token.Whitespace = built.Token.Whitespace.Insert(0, expression.Token.Whitespace);
            // Copied before the rewrite runs, so if the whole text is a single placeholder, the
            // rewriter moves these tokens onto the substituted subtree.
            built.LeftParenToken = expression.LeftParenToken;
            built.RightParenToken = expression.RightParenToken;
            built.LeftBraceToken = expression.LeftBraceToken;
            built.RightBraceToken = expression.RightBraceToken;
            built.TerminatingSemicolon = expression.TerminatingSemicolon;
            return built.Accept(new BuildFromRewriter(resolvements));
        }

        /// <summary>
        /// Replaces each identifier whose value is a placeholder with its stored subtree; all other
        /// identifiers go through the base rewriter.
        /// </summary>
        private sealed class BuildFromRewriter : RewriteVisitor
        {
            private readonly Dictionary<string, Expression> resolvements;

            public BuildFromRewriter(Dictionary<string, Expression> resolvements)
            {
                if (resolvements == null)
                    throw new ArgumentNullException("resolvements");
                this.resolvements = resolvements;
            }

            public override Expression Visit(IdentifierExpression expression)
            {
                Expression result;
                // The stored subtree is returned as it is, not copied, and takes over the
                // placeholder's parens, braces and semicolon where the placeholder has them; its own
                // stay otherwise, so a braced body or a grouped operand keeps its delimiters.
                if (resolvements.TryGetValue(expression.Value, out result)) {
                    result.LeftParenToken = expression.LeftParenToken ?? result.LeftParenToken;
                    result.RightParenToken = expression.RightParenToken ?? result.RightParenToken;
                    result.LeftBraceToken = expression.LeftBraceToken ?? result.LeftBraceToken;
                    result.RightBraceToken = expression.RightBraceToken ?? result.RightBraceToken;
                    result.TerminatingSemicolon = expression.TerminatingSemicolon ?? result.TerminatingSemicolon;
                    return result;
                }
                return base.Visit(expression);
            }
        }
    }
}
