/*
 * Flags indexed writes to a script or function's local array variables, under lint code GM2038,
 * when that variable is never read or returned anywhere else in the same body. Nothing runs when
 * GM2038 is set to Ignore or copy-on-write is switched off. The script and function visitors push
 * a Scope and let the base visitor walk the body. They then mark each queued write whose name
 * never reached ReturnedVariables, and pop the scope. While walking, AssignmentStack is raised
 * around an assignment's left side and IndexerStack around index expressions, which lets the array
 * visitor pick out the array being written. Each mark offers two quick fixes that rewrite the
 * source.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
    // This can't be implemented via an object-based approach, as the offending references can exist outside of that scope.

    // Example:
    // scr_path_scale_function(bound_min_x, bound_max_x, bound_min_y, bound_max_y);
    // show_debug_message("sy  {0}  {1}", bound_min_y, bound_max_y);
    // if (safe_threshold_y < bound_min_y + bboxes_extent_x / 4) and (safe_threshold_y < bound_max_y + bboxes_extent_x / 4) {
    //     bound_max_y = -10000000000;
    //     bound_min_y = 10000000000;
    // } else if (safe_threshold_y < bound_min_y + bboxes_extent_x / 4) {
    //     bound_max_y = -10000000000;
    // } else if (safe_threshold_y < bound_max_y + bboxes_extent_x / 4) {
    //     bound_min_y = 10000000000;
    // }
    // return bound_min_y * bound_max_y;
    //
    // With copy-on-write enabled, mutating an array inside another script via argument and accessing it after the call returns
    // does not affect the caller's array. Such mutations are flagged, with quick fixes to turn 'array[0] = foo;' into
    // 'array[@ 0] = foo;' or to return the array at the end of the script.

    [GmlVisitor]
    public sealed class ArrayMutationRule : ContextualVisitor
    {
        /// <summary>
        /// Built-in array names. ResolveVariable returns null for a bare identifier with one of
        /// these names, so a write such as alarm[0] = 5 is never queued.
        /// </summary>
        private static readonly HashSet<string> IntrinsicArrays = new() { 
            "alarm", "argument", "view_camera", "view_visible",
            "view_xport", "view_yport", "view_wport", "view_hport",
            "view_surface_id"
        };

        /// <summary>
        /// Per-body state for one script or function walk. The scopes stack holds one per body
        /// being visited, so a nested function gets its own lists and counters.
        /// </summary>
        private sealed class Scope
        {
            public ResourceContext Context { get; }
            /// <summary>
            /// Writes queued by Visit(ArrayExpression). Each pairs the resolved variable with the
            /// indexed expression that Mark will highlight and rewrite.
            /// </summary>
            public List<Tuple<GmlVariable, ArrayExpression>> OffendingReferences { get; }
            /// <summary>
            /// Names that are returned, or read outside an assignment's left side. When the scope
            /// closes, any name here cancels every queued write to that name.
            /// </summary>
            public HashSet<string> ReturnedVariables { get; }
            /// <summary>
            /// Nesting depth of assignment left sides currently being visited. Above zero means the
            /// array being visited is a write target.
            /// </summary>
            public int AssignmentStack { get; set; }
            /// <summary>
            /// Nesting depth of index expressions. Above zero means the array being visited sits
            /// inside another array's index, like b in a[b[0]] = 1, so it is not treated as the
            /// written array.
            /// </summary>
            public int IndexerStack { get; set; }
            
            public Scope(ResourceContext context)
            {
                Context = context ?? throw new ArgumentNullException(nameof(context));
                OffendingReferences = new();
                ReturnedVariables = new();
                AssignmentStack = 0;
                IndexerStack = 0;
            }
        }

        /// <summary>
        /// One Scope per script or function body currently being walked, with the innermost body on
        /// top.
        /// </summary>
        private readonly Stack<Scope> scopes;

        /// <summary>
        /// Stack.Peek throws InvalidOperationException on an empty stack. The array, accessor,
        /// return, identifier and assignment visitors therefore depend on a script or function
        /// visitor having pushed a scope first.
        /// </summary>
        private Scope Current => scopes.Peek();
        
        
        
        public ArrayMutationRule(ResourceContext context)
            : base(context)
        {
            scopes = new();
        }

        public override int Visit(ArrayExpression expression)
        {
            // Mark assignments to a local array variable outside an indexer, outside of events.
            var variable = ResolveVariable(expression.Left);
            // Queues the write only when all of these hold: the target resolves to a variable, it
            // is on an assignment's left side, it is not nested in an index, its name is a local
            // of the current context, and that context is not an event. For arr[0] = 5 inside a
            // function, arr resolves with AssignmentStack 1 and IndexerStack 0, so it qualifies.
            if (variable != null && Current.AssignmentStack > 0 && Current.IndexerStack == 0 && Current.Context.Meta.LocalVariables.ContainsKey(variable.Identifier) && Current.Context.Type != ContextType.Event) {
                // Only queue an issue if the function does not have exactly one parent context
                if (Current.Context.Project.FunctionParentContexts.TryGetValue(Current.Context.Name, out var parents) && parents.Count != 1) {
                    // Reached only when the function has an entry in FunctionParentContexts; a
                    // function with no entry is never queued.
                    Current.OffendingReferences.Add(Tuple.Create(variable, expression));
                }
            }

            // The target is visited with AssignmentStack still raised, so in arr[0] = v the
            // identifier arr is not recorded as a read.
            expression.Left.Accept(this);
            // Raising IndexerStack keeps arrays nested in the index from being queued.
            // AssignmentStack stays raised as well, so index names on a write's left side, like i
            // in arr[i] = v, do not count as reads.
            Current.IndexerStack++;
            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);
            Current.IndexerStack--;
            return 0;
        }

        /// <summary>
        /// Walks an accessor such as arr[@ 0] the same way as an array but never queues it, because
        /// this is exactly the form the first quick fix produces.
        /// </summary>
        public override int Visit(AccessorExpression expression)
        {
            expression.Left.Accept(this);
            Current.IndexerStack++;
            expression.IndexX.Accept(this);
            expression.IndexY?.Accept(this);
            Current.IndexerStack--;
            return 0;
        }

        public override int Visit(ReturnExpression expression)
        {
            // ResolveVariable also accepts a binary expression whose right operand is an
            // identifier, so that form is recorded by name here too.
            var variable = ResolveVariable(expression.Body);
            if (variable != null) {
                Current.ReturnedVariables.Add(variable.Identifier);
            }
            return base.Visit(expression);
        }
        public override int Visit(IdentifierExpression expression)
        {
            var variable = ResolveVariable(expression);
            // Any identifier read outside an assignment's left side counts as a use. In x = arr,
            // arr is visited with AssignmentStack at zero and added, which later cancels the marks
            // for arr. This visitor does not descend further.
            if (variable != null && Current.AssignmentStack == 0) {
                Current.ReturnedVariables.Add(variable.Identifier);
            }
            return 0;
        }
        public override int Visit(BinaryOperatorExpression expression)
        {
            // Yields 1 for the plain and compound assignment operators listed (=, +=, <<=, ^= and
            // the rest) and 0 for any other operator, such as + or ==.
            int isTokenAssignment = ((expression.Token.Type == TokenType.Assign
                || expression.Token.Type == TokenType.AddAssign || expression.Token.Type == TokenType.SubAssign
                || expression.Token.Type == TokenType.MulAssign || expression.Token.Type == TokenType.DivAssign || expression.Token.Type == TokenType.ModAssign
                || expression.Token.Type == TokenType.BitLeftShiftAssign || expression.Token.Type == TokenType.BitRightShiftAssign
                || expression.Token.Type == TokenType.BitOrAssign || expression.Token.Type == TokenType.BitAndAssign || expression.Token.Type == TokenType.BitXorAssign
            ) ? 1 : 0);
            // Only the left side sees the raised count. Restoring it before the right side means
            // arr[0] += arr[1] queues arr[0], while the arr inside arr[1] is recorded as a read
            // and cancels that mark.
            Current.AssignmentStack += isTokenAssignment;
            expression.Left.Accept(this);
            Current.AssignmentStack -= isTokenAssignment;
            expression.Right.Accept(this);
            return 0;
        }

        public override int Visit(ScriptExpression expression)
        {
            // With GM2038 set to Ignore, nothing is pushed or visited, so no marks are raised for
            // the script.
            if (FeatherRuntime.Settings.LintRule.GM2038 == LintType.Ignore) {
                return 0;
            }

            // Skip this rule if copy-on-write is disabled in the project
            var options = Context.Project.GMProject.GetOptions<SolbeTec.Resources.GMMainOptions>();
            // Only an options object with the flag false stops the walk here; when no options
            // object is found, the script is still checked.
            if (options != null && !options.option_copy_on_write_enabled) {
                return 0;
            }

            // The scope takes the visitor's own Context, whereas the function visitor takes the
            // function's context.
            scopes.Push(new Scope(Context));
            int result = base.Visit(expression);
            // Marks are raised only after the whole body is visited, so a read that follows the
            // write, as in arr[0] = 1; x = arr;, still cancels it.
            foreach (var tuple in Current.OffendingReferences) {
                if (Current.ReturnedVariables.Contains(tuple.Item1.Identifier)) {
                    continue;
                }
                Mark(tuple.Item2);
            }
            // Popping restores the enclosing scope for the rest of the outer walk.
            scopes.Pop();
            return result;
        }

        public override int Visit(FunctionExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2038 == LintType.Ignore) {
                return 0;
            }
            
            // Only run this rule if copy-on-write is enabled in the project
            var options = Context.Project.GMProject.GetOptions<SolbeTec.Resources.GMMainOptions>();
            // Unlike the script visitor, a missing options object skips the function as well.
            if (options == null || !options.option_copy_on_write_enabled) {
                return 0;
            }

            // The function's own context, looked up by name, supplies the locals, type and
            // parent-context data used while visiting its body. An unknown name skips both the
            // function and its body.
            if (!Context.Project.Contexts.TryGetFunction(expression.FunctionName, out var other)) {
                return 0;
            }

            scopes.Push(new Scope(other));
            int result = base.Visit(expression);
            foreach (var tuple in Current.OffendingReferences) {
                if (Current.ReturnedVariables.Contains(tuple.Item1.Identifier)) {
                    continue;
                }
                Mark(tuple.Item2);
            }
            scopes.Pop();
            return result;
        }

        private void Mark(ArrayExpression arrayExpr)
        {
            if (arrayExpr is null) {
                throw new ArgumentNullException(nameof(arrayExpr));
            }
            // The highlighted span runs from the first token of the array target to the end token
            // of the whole indexed expression.
            var startToken = arrayExpr.Left.StartToken;
            var endToken = arrayExpr.EndToken;
            // Captured now because the quick-fix callbacks read it whenever they run, and by then
            // the scope stack may hold a different scope or none.
            var currentContext = Current.Context;
            // The lint message and quick fixes are raised on the visitor's Context, while the
            // rewrites are staged against the context captured from the scope.
            Context.RaiseLintMessage(startToken, endToken, "GM2038");
            Context.RaiseQuickFix(startToken, endToken, "Mutate via accessor", () => {
                // Wrap N inside [@ N]
                var rewriter = new MutateViaAccessorRewriter(arrayExpr);
                global::Feather.Logic.RewriteEngine.Stage(rewriter, currentContext).Commit();
            }, "10_Ungrouped", null);
            Context.RaiseQuickFix(startToken, endToken, "Return array at end of script", () => {
                // Return {Ident}
                var newend = AstBuilder.BuildFrom("return {Ident};", arrayExpr, new Dictionary<string, Expression>() {
                    {"Ident", arrayExpr.Left},
                });
                var rewriter = AppendExpressionRewriter.AtEnd(newend);
                global::Feather.Logic.RewriteEngine.Stage(rewriter, currentContext).Commit();
            }, "10_Ungrouped", null);
        }

        /// <summary>
        /// Maps an expression to a known variable: a bare identifier not in IntrinsicArrays, or the
        /// right operand of a binary expression when that operand is an identifier. In an event,
        /// the owning object's instance variables are tried first, then the context's instance
        /// variables, then its locals. Returns null when nothing matches.
        /// </summary>
        private GmlVariable ResolveVariable(Expression expression)
        {
            if (expression is IdentifierExpression identExpr && !IntrinsicArrays.Contains(identExpr.Value)) {
                // For events, also consider all object instance variables
                if (Current.Context.Type == ContextType.Event) {
                    if (Current.Context.Project.Contexts.TryGetObjectFromEvent(Current.Context, out var objectCtx) && objectCtx.Meta.InstanceVariables.TryGetValue(identExpr.Value, out var variable)) {
                        return variable;
                    }
                }
                
                if (Current.Context.Meta.InstanceVariables.TryGetValue(identExpr.Value, out var variable2) || Current.Context.Meta.LocalVariables.TryGetValue(identExpr.Value, out variable2)) {
                    return variable2;
                }
            }
            // For a binary expression only the right operand's name is looked up; the left operand
            // is not examined.
            if (expression is BinaryOperatorExpression binExpr && binExpr.Right is IdentifierExpression identExpr2) {
                // For events, also consider all object instance variables
                if (Current.Context.Type == ContextType.Event) {
                    if (Current.Context.Project.Contexts.TryGetObjectFromEvent(Current.Context, out var objectCtx) && objectCtx.Meta.InstanceVariables.TryGetValue(identExpr2.Value, out var variable)) {
                        return variable;
                    }
                }
                
                if (Current.Context.Meta.InstanceVariables.TryGetValue(identExpr2.Value, out var variable3) || Current.Context.Meta.LocalVariables.TryGetValue(identExpr2.Value, out variable3)) {
                    return variable3;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns the one array expression it was built for into the accessor form, and leaves every
        /// other array expression to the base rewriter.
        /// </summary>
        private sealed class MutateViaAccessorRewriter : RewriteVisitor
        {
            private readonly ArrayExpression targetExpr;
            
            public MutateViaAccessorRewriter(ArrayExpression targetExpr)
            {
                this.targetExpr = targetExpr ?? throw new ArgumentNullException(nameof(targetExpr));
            }

            public override Expression Visit(ArrayExpression expression)
            {
                // The target is recognised by comparing GetHashCode values; array expressions that
                // do not match fall through to the base rewriter unchanged.
                if (expression.GetHashCode() != targetExpr.GetHashCode()) {
                    return base.Visit(expression);
                }
                // Adding a space to the first index's leading whitespace turns arr[0] into arr[@
                // 0] once the opening bracket becomes [@.
                expression.IndexX.Token.Whitespace += " ";
                var acc = expression.Token;
                // The new [@ token copies resource, line, column and position from the original
                // bracket token, with empty leading whitespace. The target, the indices, the comma
                // token and the end token are all reused.
                return new AccessorExpression(
                    new Token(TokenType.AccessorArray, "[@", "", acc.Resource, acc.Line, acc.Column, acc.Position), 
                    expression.EndToken, 
                    expression.Left, 
                    TokenType.AccessorArray, 
                    expression.IndexX, 
                    expression.IndexY,
                    expression.IndexXCommaToken
                );
            }
        }
    }
}
