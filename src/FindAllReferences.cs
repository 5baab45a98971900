/*
 * Collects every token in the loaded project that refers to one GML variable, function, macro,
 * enum or asset, by running a fresh visitor over each resource context and merging what the
 * visitors find. As the visitor walks the syntax tree, most expressions leave one resolved
 * GmlVariable on a variable stack. AcceptAndCaptureVariable pops that value after visiting a child
 * and records the child's end token when it matches the target. A second stack of resource
 * contexts tracks what `self` (top) and `other` (one below) mean, seeded on entering a script or
 * function body and pushed around the right side of each dot access. Declarations such as `var`
 * names, parameters, struct keys, enum names and members, macros and named functions are matched
 * directly against the target's identifier and context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Feather.Logic;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;

namespace DalroMex.Feather;

/// <summary>
/// Only the static SearchForVariable is exposed; the search state lives in a nested visitor created
/// per context.
/// </summary>
public sealed class FindAllReferences
{
    /// <summary>
    /// When no project is loaded or the target has no context, this returns an empty list rather
    /// than throwing, so "nothing to search" and "no references" look the same to callers. A null
    /// target still throws.
    /// </summary>
    public static IReadOnlyList<Token> SearchForVariable(GmlVariable target)
    {
        if (target == null) 
            throw new ArgumentNullException(nameof(target));
        
        FeatherProject project = FeatherRuntime.Project;
        
        if (project == null || target.Context == null)
        {
            return new List<Token>();
        }

        List<Token> references = new List<Token>();

        foreach (ResourceContext context in project.Contexts)
        {
            // Each context gets its own visitor because the stacks, counters and CallingContext
            // describe a single traversal and would leak between contexts if reused.
            var visitor = new FindAllReferencesVisitor(context, target);

            context.Visit(visitor);
            
            references.AddRange(visitor.Results);
        }

        // One token can be recorded more than once, for example when nested captures end on the
        // same token. Distinct relies on Token equality to collapse these, so each reference is
        // returned once.
        return references.Distinct().ToList();
    }
    
    /// <summary>
    /// Finds all references to a <see cref="GmlVariable"/> inside the given <see cref="ResourceContext"/>.
    /// </summary>
    private sealed class FindAllReferencesVisitor : ContextualVisitor
    {
        /// <summary>
        /// The variable being searched for; compared through VarIsEqual for resolved uses and by
        /// identifier plus ContextIsEqual at declarations.
        /// </summary>
        private readonly GmlVariable target;
        
        /// <summary>
        /// Contains the relevant <see cref="Token"/>(s) that reference the <see cref="GmlVariable"/>.
        /// </summary>
        public List<Token> Results { get; }

        /// <summary>
        /// The <see cref="ResourceContext"/> that `self` refers to at the current point of the traversal.
        /// </summary>
        private ResourceContext SelfContext => contextStack.Peek();
        
        /// <summary>
        /// The <see cref="ResourceContext"/> that corresponds to the <see cref="Instance"/> `other` refers to.
        /// </summary>
        private ResourceContext OtherContext => contextStack.Skip(1).FirstOrDefault();

        /// <summary>
        /// In the event the current visiting <see cref="ResourceContext"/> represents the body of
        /// a GML function, this property will represent the <see cref="ResourceContext"/> of the
        /// code that called the function.
        /// </summary>
        public ResourceContext CallingContext { get; private set; }
        
        /// <summary>
        /// Helper flags to keep track of various states.
        /// </summary>
        private bool IsAssignment => assignmentStack > 0;
        private bool IsConditional => conditionalStack > 0;
        /// <summary>
        /// While dereferencing, identifier resolution skips constants, built-in functions, named
        /// functions, enums, locals, globals and assets. A name after a dot can then only resolve
        /// as a built-in variable, a macro, an instance variable of the pushed context, a
        /// calling-context instance variable or a literal.
        /// </summary>
        private bool IsDereferencing => derefStack > 0;

        /// <summary>
        /// These are counters rather than bools so nested operators restore the outer state. Every
        /// increment in Visit(BinaryOperatorExpression) is paired with a decrement after the child
        /// returns.
        /// </summary>
        private int assignmentStack;
        private int conditionalStack;
        private int derefStack;
        
        /// <summary>
        /// Helper containers that will allow us to maintain a deep
        /// traversal stack during our visitiation of sub-expressions.
        /// </summary>
        private readonly Stack<ResourceContext> contextStack;
        /// <summary>
        /// Visiting an expression pushes at most one resolved variable here;
        /// AcceptAndCaptureVariable compares the count before and after to tell whether the child
        /// produced a value.
        /// </summary>
        private readonly Stack<GmlVariable> variableStack;

        public FindAllReferencesVisitor(ResourceContext context, GmlVariable target) : base(context)
        {
            this.target = target ?? throw new ArgumentNullException(nameof(target));

            // The top of contextStack is the `self` context and the entry below it is `other`; an
            // empty second slot makes OtherContext null.
            contextStack = new Stack<ResourceContext>(4);
            variableStack = new Stack<GmlVariable>();

            assignmentStack = 0;
            conditionalStack = 0;
            derefStack = 0;
            
            Results = new List<Token>();
        }

        /// <summary>
        /// Resets both stacks for each script, then pushes the `other` context (if any) before the
        /// `self` context. For a collision event the stack ends as [owning object (top), collision
        /// object], which is what SelfContext and OtherContext read.
        /// </summary>
        public override int Visit(ScriptExpression expression)
        {
            variableStack.Clear();
            contextStack.Clear();
            
            // There are three scenarios here:
            //  1. We are visiting a collision event, in which case we should be conscious
            //     that the "other" in that context refers to the instance indicated in the event.
            //     ie: collision eventType 4 objectId objCookie means "other" === ResourceContext([objCookie])
            if ((Context.Container as GMEvent) is { eventType: 4, collisionObjectId: not null } collisionEvent && Context.Project.Contexts.TryGetObject(collisionEvent.collisionObjectId, out ResourceContext otherCookie))
            {
                // Pushed first so the self context pushed below ends on top and this one sits at
                // Skip(1) for OtherContext.
                contextStack.Push(otherCookie);
            }
            
            //  2. We are visiting a room instance, we want "self" to refer to the object definition.
            if ((Context.Container as GMRInstance) is { } instance)
            {
                // Falls back to the instance's own context when its object definition cannot be
                // found, so SelfContext is never read from an empty stack.
                if (Context.Project.Contexts.TryGetObject(instance.ObjectResource, out ResourceContext objCookie))
                {
                    contextStack.Push(objCookie);
                }
                else
                {
                    contextStack.Push(Context);
                }
            }
            // 3. Push the object context that this event belongs to, otherwise the current context.
            else
            {
                // For event code, `self` is the object that owns the event; any other container,
                // such as a script, uses its own context.
                if (Context.Container is GMEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext objCookie))
                {
                    contextStack.Push(objCookie);
                }
                else
                {
                    contextStack.Push(Context);
                }
            }

            // Top-level statements are visited with Accept rather than captured; any value a
            // statement leaves on variableStack stays there, which is harmless because captures
            // only pop when the count changed.
            foreach (Expression expr in expression.Expressions)
            {
                expr.Accept(this);
            }

            return 0;
        }

        /// <summary>
        /// Acts only when the function is the root expression of the current context; a function
        /// expression met anywhere else is not descended into here.
        /// </summary>
        public override int Visit(FunctionExpression expression)
        {
            if (Context.RootExpression == expression)
            {
                // Stored so identifier resolution can fall back to the caller's instance variables
                // when a name is not found in the function's own self context.
                CallingContext = Context.CallingContext;

                // Indicate to the variable resolver that `self` refers to
                // the `Context.ParentContext` object if it is a constructor function.
                if (Context.ParentContext.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
                {
                    // A constructor's parent function is the struct being built, so `self` inside
                    // the nested function resolves against that constructor's context.
                    contextStack.Push(Context.ParentContext);
                }
                else if (Context.ParentContext.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context.ParentContext, out ResourceContext objCookie))
                {
                    contextStack.Push(objCookie);
                }
                else
                {
                    contextStack.Push(Context);
                }

                foreach (FunctionExpression.Parameter arg in expression.Parameters)
                {
                    // A parameter declaration counts only when this function's context equals the
                    // target's context, so a same-named parameter in another function is not
                    // reported.
                    if (ContextIsEqual(Context, target.Context) && arg.Name == target.Identifier)
                    {
                        Results.Add(arg.Token);
                    }
                    
                    // Initializers are optional; AcceptAndCaptureVariable returns null for a
                    // missing one without visiting anything.
                    AcceptAndCaptureVariable(arg.Initializer, true);
                }

                expression.Body.Accept(this);

                // The function's own name is recorded after the body, and only for a named
                // function whose context is the one the target's function type points at.
                if (!expression.IsAnonymous && target.Type == eGmlType.Function && ContextIsEqual(target.Type.Context, Context))
                {
                    Results.Add(expression.Identifier);
                }
            }

            return 0;
        }

        public override int Visit(VarExpression expression)
        {
            foreach (VarExpression.Declaration decl in expression.Declarations)
            {
                // Declaration names are matched by identifier and current context only, since the
                // declaration itself has not been resolved to a GmlVariable.
                if (decl.Name == target.Identifier && ContextIsEqual(Context, target.Context))
                {
                    Results.Add(decl.Token);
                }

                decl.Initializer?.Accept(this);
            }

            return 0;
        }

        /// <summary>
        /// The assignment, comparison and arithmetic cases capture both sides so an identifier on
        /// either side can be a reference. These cases push nothing themselves, so a parent
        /// capturing a whole binary expression gets null.
        /// </summary>
        public override int Visit(BinaryOperatorExpression expression)
        {
            switch (expression.Operator)
            {
                case TokenType.Assign:
                case TokenType.AddAssign:
                case TokenType.SubAssign:
                case TokenType.MulAssign:
                case TokenType.DivAssign:
                case TokenType.ModAssign:
                case TokenType.BitLeftShiftAssign:
                case TokenType.BitRightShiftAssign:
                case TokenType.NullishCoalesceAssign:
                case TokenType.BitOrAssign:
                case TokenType.BitAndAssign:
                case TokenType.BitXorAssign:
                {
                    assignmentStack++;
                    AcceptAndCaptureVariable(expression.Left, true);
                    conditionalStack++;
                    AcceptAndCaptureVariable(expression.Right, true);
                    conditionalStack--;
                    assignmentStack--;
                    break;
                }
                case TokenType.EqualTo:
                case TokenType.NotEqualTo:
                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalOr:
                {
                    assignmentStack++;
                    AcceptAndCaptureVariable(expression.Left, true);
                    conditionalStack++;
                    AcceptAndCaptureVariable(expression.Right, true);
                    conditionalStack--;
                    assignmentStack--;

                    break;
                }
                case TokenType.Add:
                case TokenType.Subtract:
                case TokenType.Multiply:
                case TokenType.Divide:
                case TokenType.Modulo:
                case TokenType.BitLeftShift:
                case TokenType.BitRightShift:
                case TokenType.NullishCoalesce:
                case TokenType.BitAnd:
                case TokenType.BitOr:
                case TokenType.BitXor:
                {
                    AcceptAndCaptureVariable(expression.Left, true);
                    conditionalStack++;
                    AcceptAndCaptureVariable(expression.Right, true);
                    conditionalStack--;

                    break;
                }
                case TokenType.Dot:
                {
                    // The left side is tracked only when it is a plain identifier. In `a.b.c`, the
                    // left side is the inner dot `a.b`, which has already captured and recorded
                    // `b`; tracking it again would record the same end token twice.
                    GmlVariable left = AcceptAndCaptureVariable(expression.Left, expression.Left is IdentifierExpression);

                    derefStack++;
                    // While the right side resolves, `self` becomes the left value's type context,
                    // falling back to the current self when the left is unresolved or untyped. For
                    // `obj.hp`, `hp` is looked up in obj's instance variables instead of the local
                    // scope. The previous self temporarily becomes OtherContext.
                    contextStack.Push(left?.Type.Context ?? SelfContext);
                    GmlVariable right = AcceptAndCaptureVariable(expression.Right, true);
                    contextStack.Pop();
                    derefStack--;

                    // Leaves the member as the value of the whole dot expression, so a parent
                    // capture or an outer dot in a chain sees `hp` from `obj.hp`.
                    variableStack.Push(right);

                    break;
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Tries the resolvers in a fixed order and stops at the first match. Every path, including
        /// the final literal fallback, pushes exactly one variable, which AcceptAndCaptureVariable
        /// relies on to pop the right value.
        /// </summary>
        public override int Visit(IdentifierExpression expression)
        {
            // Try to resolve a built-in variable visible in the current context.
            if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, Context) && LanguageSpec.Spec.TryGetVariable(expression.Value, out GMLSpecVariable variable) && !LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
            {
                GmlType typeWithContext;

                if (expression.Value == "id")
                {
                    // `id` gets an Instance type bound to the current self, so a later `id.x`
                    // dereferences into that context.
                    typeWithContext = new GmlType(eGmlType.Id, "Instance", SelfContext);
                }
                else
                {
                    typeWithContext = variable.ToRuntimeType();
                }
                    
                variableStack.Push(new GmlVariable(variable.Name, typeWithContext, SelfContext));

                return 0;
            }

            // Try to resolve a constant like c_aqua, room_last, etc.
            if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out GMLSpecConstant constant))
            {
                GmlType typeWithContext;
                
                if (expression.Value == "self")
                {
                    // Inside a function, `self` depends on the enclosing context. A constructor,
                    // or a function nested in one, yields a struct bound to the constructor. A
                    // function whose parent is an event yields an Instance of the current self.
                    // Anything else yields a bare struct type with no context, so a following dot
                    // falls back to SelfContext.
                    if (SelfContext.Type == ContextType.Function)
                    {
                        ResourceContext parentContext = SelfContext.Meta.IsConstructor ? SelfContext : SelfContext.ParentContext;
                            
                        if (parentContext.Meta.IsConstructor)
                        {
                            typeWithContext = new GmlType(eGmlType.Struct, parentContext.Name, parentContext);
                        }
                        else if (parentContext.Type == ContextType.Event)
                        {
                            typeWithContext = new GmlType(eGmlType.Id, "Instance", SelfContext);
                        }
                        else
                        {
                            typeWithContext = (GmlType)eGmlType.Struct;
                        }
                    }
                    else if (SelfContext.Type == ContextType.Struct)
                    {
                        typeWithContext = new GmlType(eGmlType.Struct, SelfContext.Name, SelfContext);
                    }
                    else
                    {
                        typeWithContext = new GmlType(eGmlType.Id, "Instance", SelfContext);
                    }
                }
                else if (expression.Value == "other")
                {
                    // OtherContext is null unless the script is a collision event or a dot has
                    // pushed a context, so `other` may carry an untyped context here.
                    typeWithContext = new GmlType(eGmlType.Id, "Instance", OtherContext);
                }
                else if (expression.Value == "global")
                {
                    // Binding `global` to the project's Global context means the right side of
                    // `global.x` is looked up in Global's instance variables, since the
                    // global-variable search below is disabled while dereferencing.
                    typeWithContext = new GmlType(eGmlType.Struct, Context.Project.Global);
                }
                else
                {
                    typeWithContext = constant.ToRuntimeType();
                }
                
                variableStack.Push(new GmlVariable(constant.Name, typeWithContext, SelfContext));

                return 0;
            }
            
            // Try to resolve a builtin GameMaker language function.
            if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out GMLSpecFunction function))
            {
                GmlType typeWithContext = new GmlType(eGmlType.Function, expression.Value);
                    
                variableStack.Push(new GmlVariable(expression.Token, typeWithContext, SelfContext));

                return 0;
            }

            // Try to resolve user-defined functions like Player_die<>
            if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out ResourceContext functionContext))
            {
                // The function type carries the function's context, which lets VarIsEqual match
                // calls to a target function regardless of the caller's self context.
                GmlType typeWithContext = new GmlType(eGmlType.Function, functionContext);
                    
                variableStack.Push(new GmlVariable(expression.Token, typeWithContext, SelfContext));

                return 0;
            }

            // Try to resolve user-defined macros in the project.
            if (Context.Project.Macros.TryGetValue(expression.Value, out GmlMacro define))
            {
                // Macros are resolved even after a dot, unlike most other kinds of name.
                variableStack.Push(new GmlVariable(expression.Token, define.Context));

                return 0;
            }

            // Try to resolve user-defined enums in the project.
            if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out ResourceContext enumContext))
            {
                // An enum name resolves to a struct bound to the enum's context, so in
                // `Enum.Member` the member is looked up in that context's instance variables.
                variableStack.Push(new GmlVariable(expression.Token, new GmlType(eGmlType.Struct, enumContext), enumContext));

                return 0;
            }
            
            // Local variable search before global.
            if (!IsDereferencing && SelfContext.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable variableRef))
            {
                variableStack.Push(variableRef);

                return 0;
            }

            // Instance variable search for object event code.
            if (SelfContext.Meta.InstanceVariables.TryGetValue(expression.Value, out variableRef))
            {
                variableStack.Push(variableRef);

                return 0;
            }

            // Variable search for code called by a given object event.
            if (CallingContext != null && CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out variableRef))
            {
                variableStack.Push(variableRef);

                return 0;
            }

            // Global variable search.
            if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out variableRef))
            {
                variableStack.Push(variableRef);

                return 0;
            }

            // Try to resolve asset references before falling back to literal values.
            if (!IsDereferencing && ProjectAssetCache.TryGetValue(expression.Value, out ResourceBase asset))
            {
                GmlType type;
                ResourceContext context;
                
                // The asset's kind picks the type. A room instance becomes an Instance of its
                // object's context. A particle system gets no context. An extension gets no type
                // and falls through to the literal fallback. An object goes through TryGetObject,
                // and any other asset is looked up by indexer.
                if (asset is GMRInstance instance)
                {
                    Context.Project.Contexts.TryGetObject(instance.objectId, out context);
                    
                    type = new GmlType(eGmlType.Id, "Instance", context);
                }
                else if (asset is GMRParticleSystem)
                {
                    type = new GmlType(eGmlType.Id, "ParticleSystem");
                }
                else if (asset.GetType() != typeof(GMExtension))
                {
                    if (asset.GetType() == typeof(GMObject))
                    {
                        Context.Project.Contexts.TryGetObject(asset, out context);
                    }
                    else
                    {
                        context = Context.Project.Contexts[asset];
                    }

                    type = new GmlType(eGmlType.Asset, asset.resourceType, context);
                }
                else
                {
                    type = null;
                }

                if (type != null)
                {
                    GmlVariable assetVar = new GmlVariable(asset.name, type, Context);
                    
                    variableStack.Push(assetVar);

                    // Assets are matched by identifier alone, without a context check. If the
                    // parent capture also matches, the same token is recorded again;
                    // SearchForVariable's Distinct collapses it.
                    if (assetVar.Identifier == target.Identifier)
                    {
                        Results.Add(expression.Token);
                    }

                    return 0;
                }
            }
            
            // Fall back to literal data.
            variableStack.Push(new GmlVariable(expression.Token, Context));

            return 0;
        }
        
        public override int Visit(CallExpression expression)
        {
            // Capturing the callee records a call to the target function; each argument is
            // captured separately, so `f(x)` can yield both `f` and `x`.
            AcceptAndCaptureVariable(expression.FunctionExpression, true);

            for (int i = 0; i < expression.Arguments.Count; i++)
            {
                AcceptAndCaptureVariable(expression.Arguments[i], true);
            }

            return 0;
        }

        public override int Visit(NewExpression expression)
        {
            // Only the constructor reference is captured, like a call's callee.
            AcceptAndCaptureVariable(expression.FunctionExpression, true);


            return 0;
        }

        public override int Visit(DeleteExpression expression)
        {
            AcceptAndCaptureVariable(expression.Expression, true);

            return 0;
        }

        public override int Visit(TryCatchFinallyExpression expression)
        {
            // Try, catch and finally blocks hold statements, so they are visited directly instead
            // of captured.
            expression.Try.Accept(this);
            expression.Catch?.Accept(this);
            expression.Finally?.Accept(this);

            return 0;
        }

        public override int Visit(ThrowExpression expression)
        {
            AcceptAndCaptureVariable(expression.Expression, true);

            return 0;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            string structName = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";

            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                StructLiteralExpression.Definition def = expression.Definitions[i];

                if (def.Key == target.Identifier && target.Context.Type == ContextType.Struct && target.Context.Name == structName)
                {
                    Results.Add(def.KeyToken);
                }
    
                AcceptAndCaptureVariable(expression.Definitions[i].Value, true);
            }

            return 0;
        }

        public override int Visit(BreakExpression expression)
        {
            // Break, continue, exit, booleans, numbers, strings and end of script push nothing, so
            // capturing one of them yields null.
            return 0;
        }

        public override int Visit(ContinueExpression expression)
        {
            return 0;
        }

        public override int Visit(DoUntilExpression expression)
        {
            // The body is visited before the condition, following source order.
            expression.Body.Accept(this);
            AcceptAndCaptureVariable(expression.Conditional, true);

            return 0;
        }

        public override int Visit(ExitExpression expression)
        {
            return 0;
        }

        public override int Visit(ForExpression expression)
        {
            // Any missing part of the loop is simply skipped, because AcceptAndCaptureVariable
            // returns null for null expressions.
            AcceptAndCaptureVariable(expression.Initializer, true);
            AcceptAndCaptureVariable(expression.Conditional, true);
            AcceptAndCaptureVariable(expression.Body, true);
            AcceptAndCaptureVariable(expression.Statement, true);

            return 0;
        }

        public override int Visit(IfExpression expression)
        {
            AcceptAndCaptureVariable(expression.Conditional, true);
            AcceptAndCaptureVariable(expression.Then, true);
            AcceptAndCaptureVariable(expression.Else, true);

            return 0;
        }

        public override int Visit(RepeatExpression expression)
        {
            AcceptAndCaptureVariable(expression.Conditional, true);
            AcceptAndCaptureVariable(expression.Body, true);

            return 0;
        }

        public override int Visit(ReturnExpression expression)
        {
            AcceptAndCaptureVariable(expression.Body, true);

            return 0;
        }

        public override int Visit(SwitchExpression expression)
        {
            AcceptAndCaptureVariable(expression.Conditional, true);

            for (int i = 0; i < expression.Branches.Count; i++)
            {
                SwitchExpression.Branch branch = expression.Branches[i];

                for (int j = 0; j < branch.Conditionals.Count; j++)
                {
                    SwitchExpression.BranchConditional conditional = branch.Conditionals[j];
                    
                    // A `default` label has no expression to visit.
                    if (conditional.CaseToken.Type != TokenType.Default)
                    {
                        AcceptAndCaptureVariable(conditional.Expression, true);
                    }
                }
                
                AcceptAndCaptureVariable(branch.Body, true);
            }

            return 0;
        }

        public override int Visit(WhileExpression expression)
        {
            AcceptAndCaptureVariable(expression.Conditional, true);
            AcceptAndCaptureVariable(expression.Body, true);

            return 0;
        }

        public override int Visit(WithExpression expression)
        {
            // The body is visited with the same context stack as the capture, so `self` inside the
            // body resolves as it does outside the `with`.
            AcceptAndCaptureVariable(expression.Capture, true);
            AcceptAndCaptureVariable(expression.Body, true);

            return 0;
        }

        public override int Visit(EnumExpression expression)
        {
            // The enum's name is matched by the context its type points at, a member by the enum
            // context that owns it.
            if (Context.Project.Enums.TryGetValue(expression.Name, out ResourceContext enumContext))
            {
                // A match needs the enum to be registered in the project; unregistered enum
                // declarations record nothing.
                if (expression.Name == target.Identifier && ContextIsEqual(target.Type?.Context, enumContext))
                {
                    Results.Add(expression.NameToken);
                }

                foreach (EnumExpression.Declaration decl in expression.Declarations)
                {
                    if (decl.Identifier == target.Identifier && ContextIsEqual(target.Context, enumContext))
                    {
                        Results.Add(decl.IdentifierToken);
                    }
                }
            }

            // After the names are checked, the declaration is handed to the base visitor for its
            // default traversal.
            return base.Visit(expression);
        }

        public override int Visit(AccessorExpression expression)
        { 
            // The accessor's parts are visited directly rather than captured, so their values are
            // not compared against the target here.
            expression.Left.Accept(this);
            expression.IndexX.Accept(this);
            expression.IndexY?.Accept(this);
            
            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            // Array indexing captures the array and both indices; IndexY is null for
            // one-dimensional access and is skipped.
            AcceptAndCaptureVariable(expression.Left, true);
            AcceptAndCaptureVariable(expression.IndexX, true);
            AcceptAndCaptureVariable(expression.IndexY, true);
            
            return 0;
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                AcceptAndCaptureVariable(expression.Expressions[i], true);
            }

            return 0;
        }

        public override int Visit(BlockExpression expression)
        {
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                expression.Expressions[i].Accept(this);
            }

            return 0;
        }

        public override int Visit(BooleanExpression expression)
        {
            return 0;
        }

        public override int Visit(MacroExpression expression)
        {
            // A macro definition matches only in the context the target belongs to, since macros
            // with one name can exist in more than one context.
            if (expression.Name == target.Identifier && ContextIsEqual(Context, target.Context))
            {
                Results.Add(expression.NameToken);
            }

            return 0;
        }

        public override int Visit(NumberExpression expression)
        {
            return 0;
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            // The operand of a postfix operator such as `x++` is captured as a reference, while
            // the prefix operand below is visited directly.
            AcceptAndCaptureVariable(expression.Left, true);

            return 0;
        }

        public override int Visit(PrefixOperatorExpression expression)
        {
            expression.Right.Accept(this);

            return 0;
        }

        public override int Visit(StringExpression expression)
        {
            return 0;
        }

        public override int Visit(TernaryExpression expression)
        {
            // All three parts are captured; the ternary itself pushes nothing, so its value is
            // null to a parent capture.
            AcceptAndCaptureVariable(expression.Conditional, true);
            AcceptAndCaptureVariable(expression.Then, true);
            AcceptAndCaptureVariable(expression.Else, true);

            return 0;
        }

        public override int Visit(EndOfScriptExpression expression)
        {
            return 0;
        }
        
        /// <summary>
        /// Visits one child and returns the variable it resolved to, or null. The count taken
        /// before the visit decides whether to pop: an identifier pushes one value and is popped,
        /// while an assignment pushes nothing and yields null. A match records the child's end
        /// token; for a dot expression that is the member name.
        /// </summary>
        private GmlVariable AcceptAndCaptureVariable(Expression expr, bool trackAsReference)
        {
            if (expr is null)
            {
                return null;
            }
            
            int stackSize = variableStack.Count;

            expr.Accept(this);

            GmlVariable variable = variableStack.Count > 0 && variableStack.Count != stackSize ? variableStack.Pop() : null;

            if (trackAsReference && VarIsEqual(variable, target))
            {
                Results.Add(expr.EndToken);
            }

            // The tokenizer expands a macro where it is used; the body's tokens point back at the
            // use, which is a reference to the macro.
            Token use = expr.Token?.MacroReference;
            // Only a macro-expanded expression has a MacroReference, and it counts only when that
            // macro's context equals the target's, so a same-named variable does not match.
            if (trackAsReference && use != null && use.Value == target.Identifier
                && Context.Project.Macros.TryGetValue(use.Value, out GmlMacro macro) && ContextIsEqual(macro.Context, target.Context))
            {
                Results.Add(use);
            }

            return variable;
        }
        
        /// <summary>
        /// Variables are equal when they are the same instance, or when they share an identifier
        /// and equal contexts, or, for a function, the same function context whatever the self
        /// context of the call. A null left side is never equal.
        /// </summary>
        private static bool VarIsEqual(GmlVariable lhs, GmlVariable rhs)
        {
            if (lhs == null)
            {
                return false;
            }

            if (ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // The function branch lets a call match a target function even when the two variables
            // carry different self contexts. `foo()` used in an object's event resolves with that
            // object as its context, but both types point to foo's function context, so the call
            // is still reported.
            return lhs.Identifier == rhs.Identifier && (ContextIsEqual(lhs.Context, rhs.Context)
                || (rhs.Type == eGmlType.Function && rhs.Type.Context != null && ContextIsEqual(lhs.Type?.Context, rhs.Type.Context)));
        }
        
        private static bool ContextIsEqual(ResourceContext lhs, ResourceContext rhs)
        {
            if (lhs is null)
            {
                return false;
            }

            if (ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // Separate context objects count as equal when their types match, they share the same
            // container object by reference, and their names match.
            return lhs.Type == rhs.Type && ReferenceEquals(lhs.Container, rhs.Container) && lhs.Name == rhs.Name;
        }
    }
}
