/*
 * Exposes one method that hands an Expression to an implementer as its left side.
 */
using DalroMex.Feather.GML.Parser.Parselets;
using DalroMex.Feather.GML.Parser.Parselets.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public interface IBinaryOperatorNewParseletInterop
    {
        void HACK_SetLeft(Expression expr);
    }
}
