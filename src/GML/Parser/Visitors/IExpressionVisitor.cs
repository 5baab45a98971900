/*
 * Declares a visitor over parsed GML nodes with one Visit overload per node type, each returning a
 * T. The out modifier makes T covariant, so a visitor producing a derived result can be used where
 * one producing a base result is expected. Overload resolution on the node's static type picks the
 * method, so each node class meant to be visited needs a matching overload here.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// Expression visitor that applies the DAG structure
    /// of a GML script and tests it for various properties
    /// that must fullfil for a given rule for that rule
    /// to assert correctness.
    /// </summary>
    public interface IExpressionVisitor<out T>
    {
        #region Statements
        T Visit(FunctionExpression expression);
        T Visit(NewExpression expression);
        T Visit(DeleteExpression expression);
        T Visit(TryCatchFinallyExpression expression);
        T Visit(ThrowExpression expression);
        T Visit(StructLiteralExpression expression);
        T Visit(BreakExpression expression);
        T Visit(ContinueExpression expression);
        T Visit(DoUntilExpression expression);
        T Visit(ExitExpression expression);
        T Visit(ForExpression expression);
        T Visit(IfExpression expression);
        T Visit(RepeatExpression expression);
        T Visit(ReturnExpression expression);
        T Visit(SwitchExpression expression);
        T Visit(VarExpression expression);
        T Visit(WhileExpression expression);
        T Visit(WithExpression expression);
        T Visit(EnumExpression expression);
        #endregion
        #region Expressions
        /// <summary>
        /// EmptyExpression has its own overload, so implementations must produce a result even for
        /// this node.
        /// </summary>
        T Visit(EmptyExpression expression);
        T Visit(AccessorExpression expression);
        T Visit(ArrayExpression expression);
        T Visit(ArrayLiteralExpression expression);
        T Visit(BinaryOperatorExpression expression);
        T Visit(BlockExpression expression);
        T Visit(BooleanExpression expression);
        T Visit(CallExpression expression);
        T Visit(IdentifierExpression expression);
        T Visit(ScopedIdentifierExpression expression);
        T Visit(MacroExpression expression);
        T Visit(NumberExpression expression);
        T Visit(PostfixOperatorExpression expression);
        T Visit(PrefixOperatorExpression expression);
        T Visit(ScriptExpression expression);
        T Visit(StringExpression expression);
        T Visit(TernaryExpression expression);
        /// <summary>
        /// EndOfScriptExpression also gets its own overload, so an implementation must return a T
        /// for the end-of-script node as well.
        /// </summary>
        T Visit(EndOfScriptExpression expression);
        #endregion
    }
}
