/*
 * Parses object creation by reading the next expression at New precedence and wrapping it in a
 * NewExpression. For a call on a dot chain such as Foo.Bar.new(), it instead walks the chain to
 * its leftmost operand and wraps only that operand, replacing it in place. In that case it returns
 * the call itself.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a new expression prefix parselet:
/// new Foo()
/// Foo.Bar.new() etc...
/// </summary>
internal sealed class NewParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression expression = parser.ParseExpression(PrecedenceTable.New, false);

        // Detect special case for "Foo.Bar.Baz.new()"
        if (expression is CallExpression callExpression) {
            // Only a call whose function is a dot operator takes the rewrite path; any other
            // expression, including a call on a plain name, is wrapped whole.
            if (callExpression.FunctionExpression is BinaryOperatorExpression
                {
                    Operator: TokenType.Dot
                } leftAssociativeBinary) {
                // Descends through left operands that are dot operators, or calls whose function
                // is a dot operator, and stops at the first other kind. For a.b.c() it moves from
                // the outer dot to a.b, whose left operand a ends the loop, so a is wrapped.
                while (true) {
                    if (leftAssociativeBinary.Left is BinaryOperatorExpression
                        {
                            Operator: TokenType.Dot
                        } nextBinary) {
                        leftAssociativeBinary = nextBinary;
                    } else if (leftAssociativeBinary.Left is CallExpression {
                               FunctionExpression: BinaryOperatorExpression
                               {
                                   Operator: TokenType.Dot
                               } rightAssociativeBinary
                           }) {
                        leftAssociativeBinary = rightAssociativeBinary;
                    } else {
                        break;
                    }
                }

                ((IBinaryOperatorNewParseletInterop)leftAssociativeBinary).HACK_SetLeft(new NewExpression(token, leftAssociativeBinary.Left));
                // The call stays on top, with the new wrapper placed deep inside its function
                // expression.
                return callExpression;
            }
        }

        return new NewExpression(token, expression);
    }
}
