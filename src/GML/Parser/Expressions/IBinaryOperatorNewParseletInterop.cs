/*
 * Declares one interface whose only member, HACK_SetLeft, takes an Expression and returns nothing.
 */
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Parselets;
using DalroMex.Feather.GML.Parser.Parselets.Statements;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public interface IBinaryOperatorNewParseletInterop
    {
        void HACK_SetLeft(Expression expr);
    }
}
