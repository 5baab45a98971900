/*
 * Prefix parselets build an Expression from a token; infix parselets extend a parsed left
 * Expression and report their Precedence.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Parselets.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    internal interface IPrefixExpressionParselet
    {
        Expression Parse(Parser parser, Token token);
    }

    internal interface IInfixExpressionParselet
    {
        int Precedence { get; }
        Expression Parse(Parser parser, Expression left, Token token);
    }
}
