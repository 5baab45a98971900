/*
 * Statement counterparts of the expression parselets, with no Precedence: prefix ones start from a
 * token, infix ones take a left Expression.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal interface IInfixStatementParselet
    {
        Expression Parse(Parser parser, Expression left, Token token);
    }

    internal interface IPrefixStatementParselet
    {
        Expression Parse(Parser parser, Token token);
    }
}
