/*
 * Debug visitor that writes the syntax tree as indented text. Each Visit override raises the
 * indent, appends one line for the node, lets the base visitor go on, then lowers the indent
 * again. Nodes reached through base.Visit therefore print one tab deeper. A line holds the node's
 * ToString, an optional detail and its hash code. All lines gather in one builder read through
 * Result.
 */
using System;
using System.Text;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser.Visitors.Debugging
{
    /// <summary>
    /// Obsolete without the error flag, so any use gives a compiler warning, not an error.
    /// </summary>
    [Obsolete("Do not leave in production code - Intended for debugging only")]
    internal sealed class PrintAstVisitor : ContextualVisitor
    {
        /// <summary>
        /// Current depth, one tab per level. Each override that raises it lowers it after the base
        /// call, so it is back at its prior value when a subtree is done.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// Holds every line written. This class never clears it, so visiting a second tree appends
        /// to the first.
        /// </summary>
        private readonly StringBuilder builder;

        /// <summary>
        /// Builds a new string on each read, so read it once the visit has finished.
        /// </summary>
        public string Result => builder.ToString();

        public PrintAstVisitor(ResourceContext context)
            : base(context)
        {
            // Starting at zero means the first node that raises the level prints with one tab.
            indentLevel = 0;
            builder = new StringBuilder();
        }

        /// <summary>
        /// Writes one output line: tabs for the current level, the node's ToString, the optional
        /// detail and the value of GetHashCode, separated by spaces.
        /// </summary>
        private void ParseExpression(Expression expr, string additional = null)
        {
            // A fresh tab string is made per line; at level 3 it is three tab characters.
            var indent = new string('\t', indentLevel);
            builder.Append(indent);
            builder.Append(expr);

            if (additional != null)
            {
                builder.Append(' ');
                builder.Append(additional);
            }

            builder.Append(' ');
            builder.AppendLine(expr.GetHashCode().ToString());
        }

        /// <summary>
        /// Each override below follows the same pattern: indent up, print, base.Visit, indent down.
        /// It returns the base result unchanged, so this visitor alters no value the base computes.
        /// </summary>
        public override int Visit(BreakExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            // The node's line is written before base.Visit, so it comes before any lines written
            // for nodes reached from there.
            int result = base.Visit(expression);
            // Lowering after the base call restores sibling depth. Under a script at level 0, an
            // if prints with one tab and nodes under it with two. Once it returns the level is 0
            // again, so its next sibling prints with one tab.
            indentLevel--;
            return result;
        }

        public override int Visit(ContinueExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(DoUntilExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ExitExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ForExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(IfExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(RepeatExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ReturnExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(SwitchExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Var declarations add no detail; whatever VarExpression's ToString gives is all that
        /// shows.
        /// </summary>
        public override int Visit(VarExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(WhileExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(WithExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(EnumExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Empty nodes still get a line of their own, so their place in the tree stays visible.
        /// </summary>
        public override int Visit(EmptyExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(AccessorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ArrayExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            indentLevel++;
            // The operator's description is the only extra detail here, so binary nodes can be
            // told apart by operator.
            ParseExpression(expression, expression.Operator.GetDescription());
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(BlockExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(BooleanExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(CallExpression expression)
        {
            indentLevel++;
            // A fixed () detail marks call nodes in the output.
            ParseExpression(expression, "()");
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(IdentifierExpression expression)
        {
            indentLevel++;
            // Identifiers show their Value. The placeholder value that the call and function
            // parselets give to empty argument slots therefore shows up here too.
            ParseExpression(expression, expression.Value);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(MacroExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Number nodes add no detail; only NumberExpression's ToString can show the value.
        /// </summary>
        public override int Visit(NumberExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Prefix nodes, like postfix ones above, add no detail naming their operator, unlike
        /// binary nodes.
        /// </summary>
        public override int Visit(PrefixOperatorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Script nodes do not raise the indent. When visiting starts at level zero, the script
        /// line has no tabs and nodes reached from it print one tab in.
        /// </summary>
        public override int Visit(ScriptExpression expression)
        {
            ParseExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(StringExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(FunctionExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(NewExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(DeleteExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// The try node gets a single line; whatever base.Visit reaches from it prints one level
        /// deeper.
        /// </summary>
        public override int Visit(TryCatchFinallyExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ThrowExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Ternary nodes add no detail, so the line is just ToString and the hash code.
        /// </summary>
        public override int Visit(TernaryExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            int result = base.Visit(expression);
            indentLevel--;
            return result;
        }
    }
}
