/*
 * Type-checks a parsed GML syntax tree for one resource context. It is an expression visitor: each
 * Visit returns the inferred GmlType of a node, records variables into context metadata, and
 * raises lint messages through Context.RaiseLintMessage. Children are visited through AcceptVar
 * and AcceptVarType, which pair a node's type with the GmlVariable that node pushed on
 * variableStack. Integer counters (conditional, assignment, dereference, call, loop, with, new)
 * are raised around child visits and tell nested handlers how a value is used. contextStack
 * supplies the self and other scopes; the script and root-function visitors seed it, and
 * with-blocks, dot access and narrowed conditions push and pop matched entries on top. Conditions
 * in if, for, while, repeat and ternary nodes collect type narrowings that are applied to
 * variables for the guarded branch and reverted afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using XmlRewriteEngine = Feather.Logic.RewriteEngine;
using ProjectAssetCache = Feather.Logic.ProjectAssetCache;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// All traversal state lives in instance fields. Visit(ScriptExpression) and a root
    /// Visit(FunctionExpression) clear variableStack and contextStack before they reseed them.
    /// </summary>
    public sealed class GmlCompiler : IExpressionVisitor<GmlType>
    {
        /// <summary>
        /// The resource being compiled. Lint messages, parameter metadata, documentation and locals
        /// are recorded on it, and the constructor rejects a null value.
        /// </summary>
        public ResourceContext Context { get; }
        /// <summary>
        /// Locals always belong to the compiled resource, while SelfContext can move to another
        /// context as stacks are pushed.
        /// </summary>
        public ResourceContext LocalContext => Context;
        /// <summary>
        /// Stack&lt;T&gt;.Peek throws on an empty stack. Nothing may read SelfContext, or the
        /// instance and static variable tables built on it, until an entry visitor has pushed a
        /// context.
        /// </summary>
        public ResourceContext SelfContext => contextStack.Peek();
        /// <summary>
        /// This is the entry just below the top of contextStack, or null when only one entry
        /// exists. For a collision event the collided object is pushed before self, so it becomes
        /// OtherContext.
        /// </summary>
        public ResourceContext OtherContext => contextStack.Skip(1).FirstOrDefault();
        /// <summary>
        /// Set only by a root function visit, from Context.CallingContext. Identifier resolution
        /// uses it for typing `id` and as a fallback table for static and instance variables.
        /// </summary>
        public ResourceContext CallingContext { get; private set; }

        /// <summary>
        /// Nesting counters. Each counter is incremented before a child visit and decremented after
        /// it, and the matching predicates below test it for a value above zero. Every increment
        /// must therefore be undone on every return path, including early returns.
        /// </summary>
        private int loopStack;
        private int conditionalStack;
        private int assignmentStack;
        private int derefStack;
        private int functionCallStack;
        private int withStack;
        private int newStack;
        private int retainArrayReferenceStack;
        /// <summary>
        /// Holds the name a function literal is being bound to. Assignment and var handlers set it,
        /// so Visit(FunctionExpression) can rebuild the mangled name the function was registered
        /// under. Calls and struct literals save and clear it around their children.
        /// </summary>
        private string currentVarDeclIdent;
        /// <summary>
        /// Holds one pending type replacement for a variable in a guarded branch. Before commit,
        /// gmlType holds the narrowed type. Commit swaps the two, so afterwards gmlType holds the
        /// original type for ResetNarrowingScope to restore. inverted marks entries that apply to
        /// the else side, such as those from `!=` or a `!` prefix.
        /// </summary>
        private sealed class NarrowingType
        {
            public GmlVariable gmlVar;
            public GmlType gmlType;
            public bool committed;
            public bool inverted;
            private NarrowingType() { }
            public NarrowingType(GmlVariable variable, GmlType replacement)
            {
                gmlVar = variable;
                gmlType = replacement;
                committed = false;
                inverted = false;
            }
        }
        /// <summary>
        /// Holds the narrowings collected while one condition is visited. It keeps per-variable
        /// entries plus optional replacement types for self and other, taken from comparisons with
        /// self, object_index or other. selfCommitted records that two contexts were pushed, so a
        /// reset pops exactly those two.
        /// </summary>
        private sealed class NarrowingScope
        {
            public readonly List<NarrowingType> narrows;
            public GmlType narrowSelf;
            public GmlType narrowOther;
            public bool selfCommitted;
            public NarrowingScope(GmlCompiler gmlCompiler)
            {
                narrows = new List<NarrowingType>(4);
                narrowSelf = null;
                narrowOther = null;
                selfCommitted = false;
            }
        }
        /// <summary>
        /// The scope currently collecting narrowings. AcceptVar and AcceptVarType hide it from a
        /// child unless narrowing is allowed, so entries only come from &amp;&amp; chains, `!`
        /// prefixes and direct call arguments of a condition.
        /// </summary>
        private NarrowingScope narrowingScope;
        /// <summary>
        /// The built-in callee and argument variable of the most recent call. They are kept so that
        /// an enclosing `==` or `!=` against a string literal can narrow that variable through
        /// typeof or instanceof.
        /// </summary>
        private GMLSpecFunction narrowingFunction;
        private GmlVariable narrowingVar;
        /// <summary>
        /// Hand-off channel from a child visit to its caller. Handlers that resolve a variable push
        /// it, and the Accept helpers pop it only when the stack height changed during the visit.
        /// </summary>
        private readonly Stack<GmlVariable> variableStack;
        private readonly Stack<ResourceContext> contextStack;
        /// <summary>
        /// Holds base constructors currently being visited for inheritance checking. It stops a
        /// base already on the stack from being revisited, and lets identifiers resolve against
        /// that base's locals.
        /// </summary>
        private readonly Stack<ResourceContext> inheritanceStack;
        /// <summary>
        /// Forces the next Visit(FunctionExpression) to take the root branch exactly once. It is
        /// set just before a base constructor is visited and cleared as soon as that visit starts.
        /// </summary>
        private bool diveInheritanceOneShot;
        /// <summary>
        /// Holds a score for a parameter type (row) against an argument type (column), in the order
        /// of the header comment. It is indexed by the eGmlType values and read only when both
        /// types are below ArrayArgIdentity. A score of 0 accepts the argument, 1 raises GM1029 and
        /// 2 raises GM1041. For example, a String parameter with an Undefined argument scores 1.
        /// </summary>
        private static readonly int[,] ParameterArgumentMatchTable = new[,]{
       /*                      Undefined, Unset, Real, String, Bool, Array, Matrix, Pointer   */
       /* Undefined       */ { 0,         2,     2,    2,      2,    2,     2,      2       },
       /* Unset           */ { 2,         0,     1,    0,      2,    2,     1,      1       },
       /* Real            */ { 2,         1,     0,    0,      2,    2,     2,      2       },
       /* String          */ { 1,         2,     0,    0,      2,    1,     1,      1       },
       /* Bool            */ { 2,         2,     2,    2,      0,    2,     2,      2       },
       /* Array           */ { 2,         2,     2,    2,      2,    0,     2,      2       },
       /* Matrix          */ { 0,         2,     2,    2,      2,    2,     0,      2       },
       /* Pointer         */ { 2,         2,     2,    2,      2,    2,     2,      0       },
       // NOTE: Asset be checked separately via type specifier.
       // NOTE: Constant be checked separately via type specifier.
    };

        /// <summary>
        /// Only allocates the stacks and pushes no context, so SelfContext cannot be used until an
        /// entry visitor has seeded contextStack.
        /// </summary>
        public GmlCompiler(ResourceContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            variableStack = new Stack<GmlVariable>(16);
            contextStack = new Stack<ResourceContext>(8);
            inheritanceStack = new Stack<ResourceContext>(4);
            diveInheritanceOneShot = false;

            narrowingScope = null;
            narrowingFunction = null;
        }

        /// <summary>
        /// Locals come from the compiled context, while instance and static variables follow
        /// SelfContext. Those two tables therefore change whenever a with-block, dot access or self
        /// narrowing pushes a context.
        /// </summary>
        public Dictionary<string, GmlVariable> LocalVariables => LocalContext.Meta.LocalVariables;
        [DebuggerDisplay("{Values}")]
        public Dictionary<string, GmlVariable> InstanceVariables => SelfContext.Meta.InstanceVariables;
        public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;
        /// <summary>
        /// Each predicate is true while its counter is above zero; nested visits of the same kind
        /// simply stack.
        /// </summary>
        bool InLoopStatement => loopStack > 0;
        bool IsConditional => conditionalStack > 0;
        bool IsAssignment => assignmentStack > 0;
        bool IsDereferencing => derefStack > 0;
        bool InFunctionCall => functionCallStack > 0;
        bool InWithContext => withStack > 0;
        bool InNewExpression => newStack > 0;
        bool IsRetainingArrayReference => retainArrayReferenceStack > 0;

        // Primary visitor type - corresponds to the root node of a GML source file
        public GmlType Visit(ScriptExpression expression)
        {
            // Leftovers from an earlier traversal would otherwise change SelfContext and the
            // variables popped by Accept.
            variableStack.Clear();
            contextStack.Clear();

            // For a collision event the collided object's context goes in first. Once self is
            // pushed above it, OtherContext resolves to that object.
            if (Context.Container is GMEvent gmevt &&
                gmevt.eventType == (int)EventType.Collision && gmevt.collisionObjectId != null &&
                Context.Project.Contexts.TryGetObject(gmevt.collisionObjectId, out var objref))
            {
                // Setup for Collisions
                contextStack.Push(objref);
            }

            // Room instance creation code runs as the placed object when its context is found, and
            // otherwise as the instance's own context.
            if (Context.Container is GMRInstance gmr && gmr.ObjectResource != null)
            {
                // Room Context
                if (Context.Project.Contexts.TryGetObject(gmr.ObjectResource, out var objectContext))
                {
                    contextStack.Push(objectContext);
                }
                else
                {
                    contextStack.Push(Context);
                }
            }
            else if (Context.Container is GMEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var eventContext))
            {
                contextStack.Push(eventContext);
            }
            else if (Context.Type == ContextType.Script)
            {
                contextStack.Push(Context.Project.Global);
            }
            else
            {
                contextStack.Push(Context);
            }

            // Signals a breakpoint to an attached debugger when the pushed self context is null.
            if (SelfContext == null)
                Debugger.Break();


            // Picks the object whose property definitions seed instance variables. This is the
            // parent of a Create event, the parent of any event whose object has no Create event,
            // or the placed object of a room instance; otherwise objCtx stays null.
            ResourceContext objCtx = null;
            if (Context.Container is GMEvent definedEvent && definedEvent.eventType == (int)EventType.Create)
            {
                // For the sake of Create Events (which are 0), we know the object resource is the parent.
                Context.Project.Contexts.TryGetObject(definedEvent.parent, out objCtx);
            }
            else
            {
                // Without a Create event, the event's parent object supplies the context.
                if (Context.Container is GMEvent ad && !Context.Project.Contexts.TryGetEvent(ad.parent, 0, default, out _))
                {
                    Context.Project.Contexts.TryGetObject(ad.parent, out objCtx);
                }
                else if (Context.Container is GMRInstance gmr2)
                {
                    Context.Project.Contexts.TryGetObject(gmr2.ObjectResource, out objCtx);
                }
            }

            // Direct extension is checked between the direct resource and the hierarchy.
            var objRes = (GMObject)objCtx?.Container;
            // Walks the object, then each ancestor through parentObjectId, registering every named
            // property on objCtx. Because entries are stored by name, an ancestor's property
            // overwrites a same-named child property. When no object context was found, the cast
            // yields null and the loop is skipped.
            while (objRes != null)
            {
                for (int i = 0; i < objRes.properties.Count; i++)
                {
                    var prop = objRes.properties[i];
                    if (!string.IsNullOrWhiteSpace(prop.varName))
                    {

                        // Maps the declared property kind to a GmlType. An Asset property gets a
                        // specific type only when it has exactly one filter; kinds not listed stay
                        // Undefined.
                        var type = GmlType.Undefined;
                        if (prop.varType == eObjectPropertyType.Integer || prop.varType == eObjectPropertyType.Float)
                            type = GmlType.Real;
                        else if (prop.varType == eObjectPropertyType.String)
                            type = eGmlType.String;
                        else if (prop.varType == eObjectPropertyType.Bool)
                            type = GmlType.Bool;
                        else if (prop.varType == eObjectPropertyType.Asset && prop.filters.Count == 1)
                            type = new GmlType(eGmlType.Asset, prop.filters[0]);
                        else if (prop.varType == eObjectPropertyType.List)
                            type = eGmlType.Array;
                        else if (prop.varType == eObjectPropertyType.Colour)
                            type = GmlType.ColorConstant;

                        // An untyped property with a default value is typed by resolving that
                        // value as an identifier. The synthetic token has column -1000.
                        // functionCallStack is raised around the lookup so
                        // Visit(IdentifierExpression), which raises GM1022 outside condition,
                        // assignment and call contexts, stays silent.
                        if (type == eGmlType.Undefined && !string.IsNullOrWhiteSpace(prop.value))
                        {
                            functionCallStack++;
                            var expr = new IdentifierExpression(new Token(TokenType.Identifier, prop.value, "", Context.Container, -1, 0, -1000));
                            type = AcceptVarType(expr);
                            functionCallStack--;
                        }

                        // The variable is registered on objCtx, which may differ from SelfContext,
                        // for example in a non-Create event.
                        var instanceVar = new GmlVariable(prop.varName, type, objCtx);
                        objCtx.Meta.InstanceVariables[prop.varName] = instanceVar;
                    }
                }

                objRes = objRes.parentObjectId;
            }

            // For a non-Create event of an object that has no Create event, instance variables are
            // copied from the nearest ancestor that has one.
            if (Context.Container is GMEvent gmEvent && gmEvent.eventType != 0 &&
                !Context.Project.Contexts.TryGetEvent(gmEvent.parent, 0, default, out _) &&
                Context.Project.Contexts.TryGetObject(gmEvent.parent, out objCtx))
            {
                var res = (GMObject)objCtx.Container;
                var parent = res.parentObjectId;

                // Climbs the parent chain and stops at the first ancestor with a Create event.
                // Each of its instance variables is rebuilt with new GmlVariable(iv) into the
                // current self table, overwriting same-named entries.
                while (parent != null)
                {
                    // The nearest ancestor with a Create event supplies the inherited instance variables.
                    if (Context.Project.Contexts.TryGetObject(parent, out var pCtx) && Context.Project.Contexts.TryGetEvent(pCtx.Container, 0, default, out _))
                    {
                        foreach (var iv in pCtx.Meta.InstanceVariables.Values)
                            InstanceVariables[iv.Identifier] = new GmlVariable(iv);
                        break;
                    }

                    parent = parent.parentObjectId;
                }
            }

            // Records the script node together with Context, SelfContext and OtherContext in the
            // intellisense metadata.
            Context.Meta.Intellisense.MarkScope(expression, Context, SelfContext, OtherContext);

            // Top-level statements are visited in source order; AcceptVarType drops whatever
            // variable a statement leaves on variableStack.
            for (int i = 0; i < expression.Expressions.Count; i++)
            {
                AcceptVarType(expression.Expressions[i]);
            }

            // Parameter and macro validation runs only after every statement has been visited, so
            // all argument uses and macro references are recorded first. The method itself returns
            // null.
            Context.Meta.ValidateParameterList();
            Context.Meta.ValidateMacros();
            return default;
        }
        /// <summary>
        /// Plays two roles. As the root of the compiled function context, or once for a base
        /// constructor, it seeds contextStack, types the parameters, checks the base-constructor
        /// call and visits the body. As a nested function literal, it only looks up the separately
        /// compiled function under its mangled name and returns a Function type bound to it.
        /// </summary>
        public GmlType Visit(FunctionExpression expression)
        {
            if (Context.RootExpression == expression || diveInheritanceOneShot)
            {
                diveInheritanceOneShot = false;
                variableStack.Clear();
                contextStack.Clear();

                // Walks up parent contexts to find self. It stops at an object, a constructor, or
                // a function declared directly in a script, and an event is swapped for its owning
                // object. For example, a method nested in a Step event climbs to the event, then
                // to the event's object, and stops there.
                CallingContext = Context.CallingContext;
                var selfCtx = Context;
                while (selfCtx != null)
                {
                    var pContext = selfCtx.ParentContext;
                    if (selfCtx.Type == ContextType.Object ||
                        (selfCtx.Type == ContextType.Function && selfCtx.Meta.IsConstructor) ||
                        (selfCtx.Type == ContextType.Function && pContext?.Type == ContextType.Script))
                        break;
                    if (selfCtx.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(selfCtx, out var objSelfCtx))
                    {
                        selfCtx = objSelfCtx;
                    }
                    else if (pContext is null)
                        break;
                    else
                        selfCtx = pContext;
                }

                // A script as self becomes the project global. A plain function whose calling
                // context is the global context also takes the global context as self.
                if (selfCtx != null && selfCtx.Type == ContextType.Script)
                    selfCtx = Context.Project.Global;
                if (selfCtx != null && selfCtx.Type == ContextType.Function && !selfCtx.Meta.IsConstructor && CallingContext == Context.Project.Global)
                    selfCtx = CallingContext;

                contextStack.Push(selfCtx);

                // The scope is marked in the parent context's intellisense, not the function's
                // own.
                Context.ParentContext.Meta.Intellisense.MarkScope(expression, Context, SelfContext);

                // Types each parameter from its documentation entry. The initializer type wins
                // only when the documented type is just ArgumentIdentity and the initializer has a
                // defined type. conditionalStack is raised so literal initializers do not raise
                // GM1016, GM1025 or GM1027, which literal visitors raise outside conditional
                // context.
                for (var i = 0; i < expression.Parameters.Count; i++)
                {
                    var param = expression.Parameters[i];
                    var td = Context.Meta.Parameters.ElementAtOrDefault(i);
                    conditionalStack++;
                    var initType = AcceptVarType(param.Initializer);
                    conditionalStack--;
                    if (td != null)
                    {
                        var finalType = initType != null && initType != eGmlType.Undefined
                                         && td.Type.IsOnly(eGmlType.ArgumentIdentity)
                            ? initType : td.Type.AsSingleOrDefault(eGmlType.Any);

                        // We need typing changes here because of the way other type switching uses enums.
                        if (finalType != null && finalType.Type == eGmlType.Struct)
                        {
                            // Enum-backed struct types are stored as Real, matching
                            // Visit(IdentifierExpression), which returns Real for enum names.
                            if (finalType.Context?.Type == ContextType.Enum)
                                finalType = GmlType.Real;
                        }

                        td.Local.Type = finalType;
                        // A parameter with an initializer is marked optional, which takes it out
                        // of the minimum argument count computed by Visit(CallExpression).
                        if (param.Initializer != null)
                            td.IsOptional = true;
                    }
                }

                // May be null if missing, continue
                if (expression.Base != null)
                {
                    // Switch out to new function
                    GmlType baseContext;
                    // The base call is resolved in the parent of SelfContext, with a Create event
                    // swapped for its object. That context is popped right after the callee is
                    // typed. With no parent context, baseContext is null and GM1054 follows.
                    if (SelfContext.ParentContext != null)
                    {
                        functionCallStack++;

                        var _selfCtx = SelfContext.ParentContext;
                        if (_selfCtx.Container is GMEvent gmEvt && gmEvt.eventType == 0
                            && Context.Project.Contexts.TryGetObjectFromEvent(_selfCtx, out var parentObjSelfCtx))
                            contextStack.Push(parentObjSelfCtx);
                        else
                            contextStack.Push(_selfCtx);
                        baseContext = AcceptVarType(expression.Base.FunctionExpression);
                        contextStack.Pop();

                        functionCallStack--;
                    }
                    else
                        baseContext = null;

                    // Verify function existance
                    var baseFunction = baseContext?.Context;
                    // A constructor naming itself as its base raises GM1057. A base that does not
                    // resolve to a function context raises GM1054. Only a resolved base reaches
                    // the deprecation, count and argument checks.
                    if (expression.FunctionName == expression.Base.Function)
                    {
                        Context.RaiseLintMessage(expression.Base.FunctionToken, "GM1057", expression.Base.Function);
                    }
                    else if (baseContext?.Type != eGmlType.Function || baseFunction == null)
                    {
                        Context.RaiseLintMessage(expression.Base.FunctionToken, "GM1054", expression.Base.Function);
                    }
                    else
                    {
                        if (baseFunction.Meta.Documentation.Deprecated)
                            Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Base.Function);

                        // validate arguments!
                        var parameters = new GmlCompositeType[baseFunction.Meta.Parameters.Count];
                        // minArgs starts at the base's parameter count and is compared as the
                        // upper bound (GM1019). maxArgs counts parameters with neither an
                        // initializer nor the optional flag and is compared as the lower bound
                        // (GM1020). A vararg parameter sets both to -1, which disables both
                        // checks. For example, three parameters with one initializer accept 2 to 3
                        // arguments.
                        int minArgs = baseFunction.Meta.Parameters.Count;
                        int maxArgs = 0;

                        for (var i = 0; i < baseFunction.Meta.Parameters.Count; i++)
                        {
                            var param = baseFunction.Meta.Parameters[i];

                            parameters[i] = param.Type;

                            if (maxArgs != -1)
                            {
                                if (param.IsVarArg)
                                {
                                    maxArgs = -1;
                                    minArgs = -1;
                                }
                                else if (param.Initializer == null && !param.IsOptional)
                                    maxArgs++;
                            }
                        }

                        if (minArgs != -1 && expression.Base.Arguments.Count > minArgs)
                            Context.RaiseLintMessage(expression.Base.StartToken, expression.Base.EndToken, "GM1019", expression.Base.Function, minArgs, expression.Base.Arguments.Count);
                        else if (maxArgs != -1 && expression.Base.Arguments.Count < maxArgs)
                            Context.RaiseLintMessage(expression.Base.StartToken, expression.Base.EndToken, "GM1020", expression.Base.Function, maxArgs, expression.Base.Arguments.Count);

                        // This both ensures that a top-level branch is called, and also validates the state of inheritance for lower branches
                        if (baseFunction.RootExpression is FunctionExpression baseInheritance &&
                            Context.Project.Contexts.TryGetFunction(baseInheritance.FunctionName, out var baseFunctionResourceContext) &&
                            !inheritanceStack.Contains(baseFunctionResourceContext))
                        {
                            // The flag makes the nested visit take the root branch even though
                            // Context's root differs. inheritanceStack keeps a base already being
                            // visited from being visited again, so cyclic base chains end.
                            diveInheritanceOneShot = true;
                            inheritanceStack.Push(baseFunctionResourceContext);

                            AcceptVarType(baseInheritance);

                            inheritanceStack.Pop();
                        }

                        // Each base argument is checked against the matching base parameter.
                        // Arguments past the list are checked against ArgumentIdentity, which
                        // always passes, only when the base is vararg (minArgs -1); otherwise they
                        // are not checked.
                        functionCallStack++;
                        conditionalStack++;
                        for (var i = 0; i < expression.Base.Arguments.Count; i++)
                        {
                            var arg = expression.Base.Arguments[i];
                            var paramType = i < parameters.Length ? parameters[i] : null;
                            if (paramType == null && minArgs == -1)
                                paramType = GmlCompositeType.ArgumentIdentity;

                            var argType = AcceptVarType(arg);
                            if (variableStack.Count > 0)
                                _ = variableStack.Pop();

                            ValidateLegalParameterArgumentTypesMatch(paramType, argType, arg, true);
                        }
                        conditionalStack--;
                        functionCallStack--;
                    }
                }

                // The body is visited after parameters are typed, so parameter reads inside it see
                // their documented types. Validation then runs over what the body recorded.
                AcceptVarType(expression.Body);
                Context.Meta.ValidateParameterList();
                Context.Meta.ValidateMacros();
            }
            else
            {
                // Rebuilds the name the nested function was registered under. The prefix is the
                // enclosing function (or the innermost base being visited), or the event's object
                // plus the short event name, followed by "$$". The suffix is the bound variable's
                // name when known, else the declared name. For example, inside function scr a
                // literal assigned to var g is looked up as scr$$g.
                var functionName = (Context.Type == ContextType.Function
                                    ? (inheritanceStack.Count > 0 ? inheritanceStack.Peek().Name : Context.Name) + "$$"
                                    : Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objCtx)
                                        ? objCtx.Name + '_' + EventNames.GetShortName((GMEvent)Context.Container, out _, out _) + "$$"
                                        : "")
                                + (currentVarDeclIdent ?? expression.FunctionName);
                // When the lookup fails, a Function type with no context is returned. Calls
                // through it then take Visit(CallExpression)'s untyped branch, which skips count
                // and type checks.
                if (!Context.Project.Contexts.TryGetFunction(functionName, out var function))
                {
                    return new GmlType(eGmlType.Function);
                }

                // Inside a script, a named function found under another parent context raises
                // GM1064 with that parent's name.
                if (function.ParentContext != Context && !function.Meta.IsAnonymous && Context.Type == ContextType.Script)
                    Context.RaiseLintMessage(expression.Identifier ?? expression.FunctionToken, "GM1064", functionName, function.ParentContext.Name);

                // A named function inside a function or event also becomes an instance variable of
                // the current self, unless that name already exists there.
                if (!expression.IsAnonymous)
                {
                    if (Context.Type == ContextType.Function || Context.Type == ContextType.Event)
                    {
                        if (!InstanceVariables.ContainsKey(expression.FunctionName))
                        {
                            InstanceVariables.Add(expression.FunctionName, new GmlVariable(expression.FunctionToken, new GmlType(eGmlType.Function, function), Context));
                        }
                    }
                }

                // Function name expression should always be declared after function interior
                Context.Meta.Intellisense.MarkScope(expression, function, SelfContext);

                return new GmlType(eGmlType.Function, function);
            }
            return default;
        }
        /// <summary>
        /// Types a binary node by operator group. Assignments propagate types between sides and
        /// flag conflicts. Compound assignments and arithmetic also type collection elements.
        /// Comparisons and logical operators collect narrowings and return Bool. Dot access
        /// resolves the right side inside the left side's context. After the switch, division or
        /// modulo by a literal zero is flagged.
        /// </summary>
        public GmlType Visit(BinaryOperatorExpression expression)
        {
            // First, accept left and right nodes to retrieve variable names and their types
            GmlType leftType = GmlType.Undefined, rightType = GmlType.Undefined;
            GmlType resultType = GmlType.Undefined;
            switch (expression.Operator)
            {
                case TokenType.Assign:
                case TokenType.NullishCoalesceAssign:
                    // A plain identifier target is remembered so a function literal on the right
                    // is looked up under this name. It is cleared once both sides are visited.
                    if (expression.Left is IdentifierExpression vardeclExpr)
                    {
                        currentVarDeclIdent = vardeclExpr.Value;
                    }
                    // The target is visited with assignmentStack raised, so
                    // Visit(IdentifierExpression) registers an unknown name as a new instance
                    // variable. The right side also has conditionalStack raised, so it is read as
                    // a value and an unknown name there is reported instead.
                    assignmentStack++;
                    (leftType, GmlVariable leftResult) = AcceptVar(expression.Left);
                    conditionalStack++;
                    (rightType, GmlVariable rightResult) = AcceptVar(expression.Right);
                    conditionalStack--;
                    assignmentStack--;
                    currentVarDeclIdent = null;
                    if (leftResult != null)
                    {
                        // An unknown right type (ArgumentIdentity) stays unknown only when writing
                        // through an index into a collection-typed target; in every other case it
                        // becomes Any.
                        if (rightType == eGmlType.ArgumentIdentity)
                        {
                            if (!GmlType.IsCollectionType(leftType) || !IsCollectionOperation(expression.Left))
                                rightType = GmlType.Any;
                        }
                        else
                        {
                            // Otherwise GetPromotedIndexType may promote the right type toward the
                            // target type; a null result leaves it unchanged.
                            var idxType = GmlType.GetPromotedIndexType(rightType, leftType, expression.Right);
                            if (idxType != null)
                                rightType = idxType;
                        }
                        // Types flow back into a right-side variable when it can be promoted to
                        // the target's element type (for collection targets) or to the target's
                        // own type (for non-indexed targets).
                        if (rightResult != null && GmlType.IsCollectionType(leftType) && leftType.ElementType != null && GmlType.IsPromotable(rightType, leftType.ElementType))
                            rightResult.Type = leftType.ElementType ?? eGmlType.Undefined;
                        else if (rightResult != null && !IsCollectionOperation(expression.Left) && GmlType.IsPromotable(rightType, leftType))
                            rightResult.Type = leftType;
                        else if (GmlType.IsCollectionType(leftType) && IsCollectionOperation(expression.Left))
                        {
                            // Handles a write through an index or accessor. An unknown target is
                            // typed from the form of the access. A missing or unknown element type
                            // is filled from the right side. A conflicting concrete element type
                            // raises GM1043, except for ds_map, and widens the elements to Any.
                            if (leftType == eGmlType.ArgumentIdentity)
                                leftType = GetTypeForCollectionExpression(expression.Left);
                            if (leftType != null)
                            {
                                // An array-expression target gets nested array types built by
                                // ExpandArrayExpressionType; other collections just get the right
                                // type as their element type.
                                if (leftType.ElementType == null || leftType.ElementType == eGmlType.Undefined || leftType.ElementType == eGmlType.ArgumentIdentity)
                                    leftResult.Type = ExpandArrayExpressionType(expression.Left, rightType) ?? new GmlType(leftType, rightType);
                                else if (leftType.ElementType != eGmlType.Any && leftType.ElementType != rightType)
                                {
                                    if (leftType != GmlType.DsMap)
                                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", leftResult.Type.ElementType, rightType);
                                    leftResult.Type = new GmlType(leftType, eGmlType.Any);
                                }
                            }
                            else
                                leftResult.Type = eGmlType.Any;
                        }
                        else if (expression.Left is ArrayExpression && (leftType).Type != eGmlType.Array)
                        {
                            // A subscripted target whose variable is not yet an Array is given
                            // nested Array types derived from its subscripts.
                            leftResult.Type = ExpandArrayExpressionType(expression.Left, rightType);
                        }
                        else if (GmlType.IsCollectionType(leftType) && leftType.Type == rightType.Type && leftType.ElementType != null && rightType.ElementType == null)
                        {
                            // Contained array type (eg: Real[] to Array)
                            // =====
                            // Left hand side type is okay in this case.
                        }
                        else if (GmlType.IsPromotable(leftType, rightType))
                        {
                            // A weaker target type takes the right side's type. A conflict between
                            // two concrete types raises GM1043 and widens the variable to Any, so
                            // the same pair is not reported again on a later assignment.
                            leftResult.Type = rightType;
                        }
                        else if (leftResult.Type != eGmlType.Any && rightType != eGmlType.Any && leftResult.Type != rightType)
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", leftResult.Type, rightType);
                            leftResult.Type = eGmlType.Any;
                        }

                        // When the whitespace before the target marks the variable as ignored, its
                        // name is added to the documentation's ignored variables.
                        if (JsDocParser.IsVariableIgnored(expression.Left.StartToken.Whitespace))
                        {
                            Context.Meta.Documentation.AddIgnoredVariable(leftResult.Identifier);
                        }

                        // Conditions for assignment warning.
                        if (Context.Type == ContextType.Event && !((Context.Container is GMEvent gme && gme.eventType == 0)))
                        {
                            // GM2016 is raised when an event other than Create assigns a variable
                            // owned by a different, non-Create event context. It is skipped when
                            // self is an object and the name is built in, or when the variable is
                            // one of this context's locals.
                            if (leftResult.Context != SelfContext)
                            {
                                if (!(leftResult.Context.Container is GMEvent gme2 && gme2.eventType == 0))
                                {
                                    if (leftResult.Context.Type == ContextType.Event)
                                    {
                                        if (!(SelfContext.Type == ContextType.Object && LanguageSpec.Spec.IsBuiltInIdentifier(leftResult.Identifier)))
                                        {
                                            if (!Context.Meta.LocalVariables.ContainsValue(leftResult))
                                                Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM2016", leftResult.Identifier);
                                        }
                                    }
                                }
                            }
                        }

                        // Writing a read-only built-in that is visible in the variable's context
                        // raises GM1008. Writing an existing asset name or a language constant
                        // directly, rather than through an index, raises GM1031.
                        if (LanguageSpec.Spec.IsReadOnlyVariable(leftResult.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(leftResult.Identifier, leftResult.Context, null))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1008", leftResult.Identifier);
                        }
                        else if (!IsCollectionOperation(expression.Left) &&
                            (leftResult.Type.Type == eGmlType.Asset && ProjectAssetCache.Exists(leftResult.Identifier) ||
                            LanguageSpec.Spec.IsConstant(leftResult.Identifier)))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1031", leftResult.Identifier);
                        }

                        // `??=` on a local marks the same-named parameter MaybeOptional through
                        // MarkParameterIgnored.
                        if (leftResult.Context == LocalContext && expression.Token.Type == TokenType.NullishCoalesceAssign)
                            MarkParameterIgnored(leftResult.Identifier);
                    }

                    // GM1007 is raised when the target resolves to no variable or to a variable in
                    // an enum context; the null check short-circuits first.
                    if (leftResult == null || leftResult.Context.Type == ContextType.Enum)
                    {
                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
                    }
                    break;
                case TokenType.AddAssign:
                case TokenType.SubAssign:
                case TokenType.MulAssign:
                case TokenType.DivAssign:
                case TokenType.ModAssign:
                case TokenType.BitLeftShiftAssign:
                case TokenType.BitRightShiftAssign:
                case TokenType.BitOrAssign:
                case TokenType.BitAndAssign:
                case TokenType.BitXorAssign:
                    // Compound assignments visit both sides like plain assignment. They also
                    // register targets owned by the global context through AddGlobal.
                    assignmentStack++;
                    (leftType, leftResult) = AcceptVar(expression.Left);
                    conditionalStack++;
                    (rightType, rightResult) = AcceptVar(expression.Right);
                    conditionalStack--;
                    assignmentStack--;
                    if (leftResult != null)
                    {
                        if (leftResult.Context == Context.Project.Global)
                        {
                            Context.Meta.AddGlobal(leftResult.Identifier);
                        }

                        // An indexed compound write, except through `argument`, types the
                        // collection's element from the right side. It then sets leftType to the
                        // element type, so the operator lint below compares element and right side
                        // rather than collection and right side.
                        if (GmlType.IsCollectionType(leftType) && IsCollectionOperation(expression.Left) && leftResult.Identifier != "argument")
                        {
                            if (leftType == eGmlType.ArgumentIdentity)
                                leftType = GetTypeForCollectionExpression(expression.Left);

                            if (leftType != null)
                            {
                                if (leftType.ElementType == null || leftType.ElementType == eGmlType.Undefined || leftType.ElementType == eGmlType.ArgumentIdentity)
                                    leftResult.Type = new GmlType(leftType, rightType);
                                else if (leftType.ElementType != eGmlType.Any && leftType.ElementType != rightType)
                                {
                                    if (leftType != GmlType.DsMap)
                                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", leftResult.Type.ElementType, rightType);
                                    leftResult.Type = new GmlType(leftType, eGmlType.Any);
                                }
                                leftType = leftResult.Type.ElementType ?? eGmlType.Undefined;
                            }
                            else
                            {
                                leftResult.Type = eGmlType.Any;
                                leftType = leftResult.Type;
                            }
                        }

                        // Raises whatever lint GmlType.TryGetLintMessageForBinaryOperation reports
                        // for this operator on the two types.
                        if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType,
                                                                out var lintMessage, out var lintArgs))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintArgs);
                        }

                        // Unknown sides learn from each other. An Undefined or ArgumentIdentity
                        // target takes the right type; otherwise such a right-side variable takes
                        // the target type.
                        if ((leftType == eGmlType.Undefined || leftType == eGmlType.ArgumentIdentity) && rightType != eGmlType.Undefined)
                            leftResult.Type = rightType;
                        else if (rightResult != null && (rightType == eGmlType.Undefined || rightType == eGmlType.ArgumentIdentity) && leftType != eGmlType.Undefined)
                            rightResult.Type = leftType;

                        if (LanguageSpec.Spec.IsReadOnlyVariable(leftResult.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(leftResult.Identifier, Context, null))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1008", leftResult.Identifier);
                        }
                        else if (leftResult.Type.Type == eGmlType.Asset && ProjectAssetCache.Exists(leftResult.Identifier) ||
                            LanguageSpec.Spec.IsConstant(leftResult.Identifier))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1031", leftResult.Identifier);
                        }

                        if (leftResult.Context == LocalContext && expression.Token.Type == TokenType.NullishCoalesceAssign)
                            MarkParameterIgnored(leftResult.Identifier);
                    }

                    if (leftResult == null || leftResult.Context.Type == ContextType.Enum)
                    {
                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
                    }
                    break;
                case TokenType.EqualTo:
                case TokenType.NotEqualTo:
                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalOr:
                case TokenType.ConditionalXor:
                    // Only `&&` lets its operands add narrowings, so in `a && b` both guards apply
                    // to the branch. `||`, `^^` and comparisons visit operands with narrowing
                    // hidden. The callee and variable from earlier calls are cleared first, so
                    // only a call inside this node can feed the typeof/instanceof check below.
                    var canNarrow = expression.Operator == TokenType.ConditionalAnd;
                    narrowingFunction = null;
                    narrowingVar = null;
                    assignmentStack++;
                    conditionalStack++;
                    (leftType, leftResult) = AcceptVar(expression.Left, canNarrow);
                    (rightType, rightResult) = AcceptVar(expression.Right, canNarrow);
                    conditionalStack--;
                    assignmentStack--;
                    if (narrowingScope != null)
                    {
                        // `typeof(v) == "string"` narrows v to String, and `instanceof(v) ==
                        // "Foo"` narrows v to Struct.Foo. The literal may be on either side. `!=`
                        // records the same narrowing marked inverted, so it applies to the else
                        // side instead.
                        if (expression.Operator == TokenType.EqualTo || expression.Operator == TokenType.NotEqualTo)
                        {
                            var inverted = expression.Operator == TokenType.NotEqualTo;
                            if (narrowingFunction != null && narrowingVar != null &&
                                (expression.Left is CallExpression || expression.Right is CallExpression))
                            {
                                string strcmp = null;
                                if (expression.Right is StringExpression rhsString) strcmp = rhsString.Value;
                                else if (expression.Left is StringExpression lhsString) strcmp = lhsString.Value;

                                if (strcmp != null)
                                {
                                    GmlType typeCmpType = null;
                                    switch (narrowingFunction.Name)
                                    {
                                        case "typeof":
                                            typeCmpType = strcmp switch
                                            {
                                                "number" or "int32" or "int64" => eGmlType.Real,
                                                "string" => eGmlType.String,
                                                "method" => eGmlType.Function,
                                                "struct" => eGmlType.Struct,
                                                "array" or "vec3" or "vec4" => eGmlType.Array,
                                                "bool" => eGmlType.Bool,
                                                "null" => eGmlType.Unset,
                                                "ptr" => eGmlType.Pointer,
                                                "undefined" => eGmlType.Undefined,
                                                "unknown" => eGmlType.Any,
                                                _ => null
                                            };
                                            break;
                                        case "instanceof":
                                            typeCmpType = strcmp switch
                                            {
                                                "struct" or null => eGmlType.Struct,
                                                "function" => eGmlType.Function,
                                                _ => GmlType.FromString($"Struct.{strcmp}", null)
                                            };
                                            break;
                                    }

                                    if (typeCmpType != null)
                                        narrowingScope.narrows.Add(new NarrowingType(narrowingVar, typeCmpType) { inverted = inverted });
                                }
                            }
                            else if (!inverted)
                            {
                                // A non-inverted comparison where exactly one side is self or
                                // object_index narrows self to the other side's type. Failing
                                // that, exactly one side being other narrows other.
                                // CommitNarrowingScope later pushes that type's context for the
                                // branch.
                                var leftIdent = (expression.Left as IdentifierExpression)?.Value;
                                var rightIdent = (expression.Right as IdentifierExpression)?.Value;

                                var leftIsSelf = leftIdent is "object_index" or "self";
                                var rightIsSelf = rightIdent is "object_index" or "self";
                                var leftIsOther = leftIdent is "other";
                                var rightIsOther = rightIdent is "other";

                                if (leftIsSelf != rightIsSelf)
                                {
                                    narrowingScope.narrowSelf = leftIsSelf ? rightType : leftType;
                                }
                                else if (leftIsOther != rightIsOther)
                                {
                                    narrowingScope.narrowOther = leftIsOther ? rightType : leftType;
                                }
                            }
                        }
                    }

                    // The right side is promoted toward the left first; only when that yields
                    // nothing is the left promoted toward the right.
                    var promotedType = GmlType.GetPromotedIndexType(rightType, leftType, expression.Right);
                    if (promotedType != null)
                        rightType = promotedType;
                    else if ((promotedType = GmlType.GetPromotedIndexType(leftType, rightType, expression.Left)) != null)
                        leftType = promotedType;

                    // Logical operators check each operand's implicit bool cast separately, while
                    // comparisons check the operator against both types together.
                    if (expression.Operator == TokenType.ConditionalAnd || expression.Operator == TokenType.ConditionalOr || expression.Operator == TokenType.ConditionalXor)
                    {
                        if (GmlType.TryGetLintMessageForImplicitBoolCast(leftType, out var lintMessage, out var lintArgs))
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, lintMessage, lintArgs);
                        if (GmlType.TryGetLintMessageForImplicitBoolCast(rightType, out lintMessage, out lintArgs))
                            Context.RaiseLintMessage(expression.Right.StartToken, expression.Right.EndToken, lintMessage, lintArgs);
                    }
                    else
                    {
                        if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType,
                                                                        out var lintMessage, out var lintArgs))
                        {
                            Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintArgs);
                        }
                    }

                    // Unknown types flow between operands as in assignments, but not when the left
                    // is an index or accessor. Comparing a local against `undefined` marks its
                    // parameter MaybeOptional.
                    if (!IsCollectionOperation(expression.Left))
                    {
                        if (leftResult != null && (leftType == eGmlType.Undefined || leftType == eGmlType.ArgumentIdentity) && rightType != eGmlType.Undefined)
                            leftResult.Type = rightType;
                        else if (rightResult != null && (rightType == eGmlType.Undefined || rightType == eGmlType.ArgumentIdentity) && leftType != eGmlType.Undefined)
                            rightResult.Type = leftType;

                        if (leftResult != null && leftResult.Context == LocalContext)
                        {
                            if ((expression.Right as IdentifierExpression)?.Value == "undefined")
                                MarkParameterIgnored(leftResult.Identifier);
                        }
                    }

                    // Every comparison and logical operator yields Bool regardless of operand
                    // types.
                    resultType = eGmlType.Bool;

                    break;
                // Arithmetic, bitwise and `??` operators do not raise assignmentStack, and only
                // the right side gets conditionalStack here; the left inherits the caller's
                // counters.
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
                    (leftType, leftResult) = AcceptVar(expression.Left);
                    conditionalStack++;
                    (rightType, rightResult) = AcceptVar(expression.Right);
                    conditionalStack--;

                    // Reading an element through an index types the collection's element from the
                    // right operand, then continues with the element type for result and lint, as
                    // in compound assignment.
                    if (GmlType.IsCollectionType(leftType) && IsCollectionOperation(expression.Left))
                    {
                        if (leftResult?.Identifier != "argument")
                        {
                            if (leftType == eGmlType.ArgumentIdentity)
                                leftType = GetTypeForCollectionExpression(expression.Left);

                            if (leftType != null)
                            {
                                if (leftType.ElementType == null || leftType.ElementType == eGmlType.Undefined || leftType.ElementType == eGmlType.ArgumentIdentity)
                                    leftResult.Type = new GmlType(leftType, rightType);
                                else if (leftType.ElementType != eGmlType.Any && leftType.ElementType != rightType)
                                {
                                    if (leftType != GmlType.DsMap)
                                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", leftResult.Type.ElementType, rightType);
                                    leftResult.Type = new GmlType(leftType, eGmlType.Any);
                                }
                                leftType = leftResult.Type.ElementType ?? eGmlType.Undefined;
                            }
                            else
                            {
                                leftResult.Type = eGmlType.Any;
                                leftType = leftResult.Type;
                            }
                        }
                    }

                    // The result type and the operator lint are both computed from the
                    // element-adjusted leftType.
                    resultType = GmlType.GetTypeForBinaryOperation(expression.Operator, leftType, rightType);
                    if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType,
                                                            out var message, out var args))
                    {
                        Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, message, args);
                    }

                    if (leftResult != null && (leftType == eGmlType.Undefined || leftType == eGmlType.ArgumentIdentity) && rightType != eGmlType.Undefined)
                        leftResult.Type = rightType;
                    else if (rightResult != null && (rightType == eGmlType.Undefined || rightType == eGmlType.ArgumentIdentity) && leftType != eGmlType.Undefined)
                        rightResult.Type = leftType;

                    // `a ?? b` on a local marks the matching parameter MaybeOptional.
                    if (leftResult != null && leftResult.Context == LocalContext && expression.Token.Type == TokenType.NullishCoalesce)
                        MarkParameterIgnored(leftResult.Identifier);

                    break;
                // Resolves `a.b`. When the left type or variable has a context, the right side is
                // visited with that context pushed as self and derefStack raised.
                // Visit(IdentifierExpression) then skips locals, built-ins, functions, enums,
                // assets and globals. A plain identifier after a left side without a context is
                // accepted as an Any variable of the current self, with no lookup.
                case TokenType.Dot:
                    (leftType, leftResult) = AcceptVar(expression.Left);
                    var rhsIdent = expression.Right as IdentifierExpression;
                    var promotedCtx = leftType?.Context ?? leftResult?.Type.Context;

                    if (promotedCtx != null || rhsIdent == null)
                    {
                        derefStack++;
                        contextStack.Push(promotedCtx ?? SelfContext);
                        (rightType, rightResult) = AcceptVar(expression.Right);
                        contextStack.Pop();
                        derefStack--;
                    }
                    else
                    {
                        rightResult = new GmlVariable(rhsIdent.Token, GmlType.Any, SelfContext);
                        resultType = rightResult.Type;
                    }

                    // GM1012 is raised when either side produced no variable, unless the left is a
                    // parenthesised number or a struct literal. The break skips pushing any
                    // variable.
                    if ((leftResult == null || rightResult == null) && (!expression.Left.IsGrouped || expression.Left is not NumberExpression) && expression.Left is not StructLiteralExpression)
                    {
                        Context.RaiseLintMessage(expression.Left.Token, expression.Right.Token, "GM1012");
                        break;
                    }

                    // Warn if this was `other.`, we're an Event, and our static context is also an Event.
                    if (leftResult?.Identifier == "other" && leftType.Context == null && SelfContext.Type == ContextType.Event && LocalContext.Type == ContextType.Event)
                        Context.RaiseLintMessage(expression.Left.Token, "GM1048");

                    // With an unknown or Any owner, the resolved member's type is set to Any.
                    if (leftType == eGmlType.ArgumentIdentity || leftType == eGmlType.Any)
                        rightResult.Type = GmlType.Any;

                    // The member variable is pushed, so an enclosing assignment receives the
                    // member rather than the owner.
                    variableStack.Push(rightResult);
                    resultType = rightResult.Type;
                    break;
                default:
                    // Any operator not handled above throws, so adding a token type to the parser
                    // needs a case here.
                    throw new InvalidOperationException($"INTERNAL FEATHER ERROR -- BINOP {expression.Token} NOT IMPLEMENTED");
            }

            // A literal 0 or -0 divisor for `/` or `%` raises GM1015. double.Epsilon is the
            // smallest positive double, so the test matches only an exact zero.
            if (expression.Operator == TokenType.Divide || expression.Operator == TokenType.Modulo)
            {
                var numExpr = expression.Right as NumberExpression;
                if (expression.Right is PrefixOperatorExpression poe && poe.Token.Type == TokenType.Subtract)
                    numExpr = poe.Right as NumberExpression;

                if (numExpr != null && Math.Abs(numExpr.Value) < double.Epsilon)
                {
                    Context.RaiseLintMessage(expression.Left.Token, expression.Right.Token, "GM1015");
                }
            }


            return resultType;
        }

        #region Narrowing Helper Methods
        /// <summary>
        /// The previous scope is not saved here. These helpers are reached through AcceptVar and
        /// AcceptVarType, which restore the caller's narrowingScope when the child visit returns.
        /// </summary>
        private NarrowingScope PushNarrowingScope()
        {
            var innerScope = new NarrowingScope(this);
            narrowingScope = innerScope;
            return innerScope;
        }
        /// <summary>
        /// Clears rather than restores; the scope object itself stays with the caller for the
        /// commit and reset calls.
        /// </summary>
        private void PopNarrowingScope() => narrowingScope = null;
        /// <summary>
        /// Applies a scope before visiting guarded blocks. On the then side, a narrowed self or
        /// other pushes two contexts, other then self, so both change for the blocks, and the
        /// blocks are marked for intellisense. Every narrowing whose inverted flag matches the side
        /// is then swapped into its variable.
        /// </summary>
        private void CommitNarrowingScopeExt(NarrowingScope scope, bool inverse, params Expression[] blocks)
        {
            if (!scope.selfCommitted && !inverse)
            {
                var selfContext = scope.narrowSelf?.Context;
                var otherContext = scope.narrowOther?.Context;

                // Only commit scope if we're narrowing the context for self or other.
                if (selfContext != null || otherContext != null)
                {
                    var currentSelf = SelfContext;
                    contextStack.Push(otherContext ?? OtherContext);
                    contextStack.Push(selfContext ?? currentSelf);

                    for (int i = 0; i < blocks.Length; ++i)
                    {
                        var block = blocks[i];
                        Context.Meta.Intellisense.MarkScope(block, Context, SelfContext, OtherContext);
                    }

                    scope.selfCommitted = true;
                }
            }

            for (int i = 0; i < scope.narrows.Count; ++i)
            {
                var narrow = scope.narrows[i];
                // Skips entries already applied and entries meant for the other side.
                if (narrow.committed || narrow.inverted != inverse)
                    continue;

                var oldType = narrow.gmlVar.Type;
                var newType = narrow.gmlType;

                // A narrowing to the same base type with no specifier or element type changes
                // nothing, so it is left uncommitted and reset ignores it. For example, Real to
                // Real is skipped, but Array to Array of Any is applied.
                if (oldType.Type != newType.Type || newType.Specifier != null || newType.ElementType != null)
                {
                    narrow.gmlVar.Type = newType;
                    narrow.gmlType = oldType;
                    narrow.committed = true;
                }
            }
        }
        /// <summary>
        /// The then side uses non-inverted entries and may push narrowed self/other contexts; the
        /// inverse side only applies inverted entries.
        /// </summary>
        private void CommitNarrowingScope(NarrowingScope scope, params Expression[] blocks) => CommitNarrowingScopeExt(scope, false, blocks);
        private void CommitNarrowingScopeInverse(NarrowingScope scope, params Expression[] blocks) => CommitNarrowingScopeExt(scope, true, blocks);
        /// <summary>
        /// Undoes a commit. It pops the two contexts if they were pushed and restores each
        /// committed variable's original type. It must run after every commit and before the next
        /// commit on the same scope; if and ternary nodes rely on this to reuse one scope for both
        /// branches.
        /// </summary>
        private void ResetNarrowingScope(NarrowingScope scope)
        {
            if (scope.selfCommitted)
            {
                contextStack.Pop();
                contextStack.Pop();
                scope.selfCommitted = false;
            }

            for (int i = 0; i < scope.narrows.Count; ++i)
            {
                var narrow = scope.narrows[i];
                if (!narrow.committed)
                    continue;

                narrow.gmlVar.Type = narrow.gmlType;
                narrow.committed = false;
            }
        }
        #endregion

        /// <summary> Creates implied variable types when the expression is an array access, but the initial type is undefined.
        /// An example would be var x = [][0] + [] + 0;
        /// Where the user intends Array[Array[Real]], but we assume Real as the type. </summary>
        private GmlType ExpandArrayExpressionType(Expression expr, GmlType rhsType)
        {
            // Walks from the outermost subscript inward, wrapping the type once per index on each
            // level. For `a[i][j] = 5` with Real on the right, each of the two levels wraps once,
            // giving Array of Array of Real. Anything other than a subscript returns null.
            if (expr is not ArrayExpression arrExpr)
                return null;

            var ret = rhsType;
            // Expand interior arrays from the current lhs type
            while (true)
            {
                if (arrExpr.IndexX != null)
                    ret = new GmlType(eGmlType.Array, ret, Context);
                if (arrExpr.IndexY != null)
                    ret = new GmlType(eGmlType.Array, ret, Context);

                if (arrExpr.Left is not ArrayExpression newArrExpr)
                    break;

                arrExpr = newArrExpr;
            }

            return ret;
        }
        /// <summary>
        /// True for index-style access, whose assignments write an element rather than the variable
        /// itself.
        /// </summary>
        private static bool IsCollectionOperation(Expression expr) => expr is AccessorExpression || expr is ArrayExpression;
        /// <summary>
        /// Maps the form of an index expression to the collection type it implies. Struct accessors
        /// and unknown forms give null, which callers turn into Any.
        /// </summary>
        private static GmlType GetTypeForCollectionExpression(Expression expr)
        {
            if (expr is ArrayExpression)
            {
                return eGmlType.Array;
            }
            else if (expr is AccessorExpression accExpr)
            {
                return accExpr.Type switch
                {
                    TokenType.AccessorArray => eGmlType.Array,
                    TokenType.AccessorList => GmlType.DsList,
                    TokenType.AccessorMap => GmlType.DsMap,
                    TokenType.AccessorGrid => GmlType.DsGrid,
                    _ => null,
                };
            }
            return null;
        }

        /// <summary>
        /// Requires `++`/`--` to apply to an identifier, dot access, subscript or accessor, raising
        /// GM1026 otherwise. The operand is then visited as an assignment target. Accept is called
        /// directly, so a variable the operand pushed stays on variableStack for the caller's
        /// Accept helper to pop.
        /// </summary>
        public GmlType Visit(PostfixOperatorExpression expression)
        {
            var lhs = expression.Left as BinaryOperatorExpression;
            if (lhs != null && lhs.Operator != TokenType.Dot)
                lhs = null;

            var ssRef = expression.Left as ArrayExpression;
            var simpleLhs = expression.Left as IdentifierExpression;
            var accLhs = expression.Left as AccessorExpression;
            if (simpleLhs == null && lhs == null && ssRef == null && accLhs == null)
            {
                Context.RaiseLintMessage(expression.Left.Token, expression.Token, "GM1026");
            }

            // Raising assignmentStack makes an unknown operand register as a new instance
            // variable, since conditionalStack is not raised here.
            assignmentStack++;
            var type = expression.Left.Accept(this);
            assignmentStack--;

            return type;
        }

        /// <summary>
        /// A `!` applied to a call or another prefix may contribute a narrowing. If the visit added
        /// an entry, the newest entry's inverted flag is flipped, so `!is_string(x)` narrows x in
        /// the else branch and `!!is_string(x)` flips back to the then branch.
        /// </summary>
        public GmlType Visit(PrefixOperatorExpression expression)
        {
            var canNarrowunary = narrowingScope != null && expression.Operation == TokenType.Not
                && expression.Right is (CallExpression or PrefixOperatorExpression);
            var narrowCount = canNarrowunary ? narrowingScope.narrows.Count : -1;
            assignmentStack++;
            var type = AcceptVarType(expression.Right, canNarrowunary);
            assignmentStack--;

            if (narrowCount != -1 && narrowCount != narrowingScope.narrows.Count)
            {
                var narrow = narrowingScope.narrows[^1];
                narrow.inverted = !narrow.inverted;
            }

            // ValidateLegalParameterArgumentTypesMatch returns early for ArgumentIdentity
            // arguments, so a negated literal argument is never type-checked.
            if (expression.Operation == TokenType.Subtract && expression.Right is NumberExpression)
                type = GmlType.ArgumentIdentity; // -Constant results in the argument identity.

            return type;
        }

        /// <summary>
        /// Types a call. It resolves the callee, then gathers parameter types, argument bounds,
        /// purity and return type from one of four sources: a project function context, a built-in
        /// function, an extension function, or an untyped callee. It checks the argument count and
        /// each argument, refines the result from argument types, and pushes a $$return_value$$
        /// pseudo-variable.
        /// </summary>
        public GmlType Visit(CallExpression expression)
        {
            var callArgs = expression.Arguments;

            // functionCallStack stays raised for the whole call, so each early return below
            // decrements it first. conditionalStack is raised here only for the callee and again
            // later for the arguments.
            functionCallStack++;
            conditionalStack++;
            var (retType, functionResult) = AcceptVar(expression.FunctionExpression);
            conditionalStack--;

            var resultExpressionName = functionResult?.Identifier ?? "<unknown>";
            // Cleared before the branches, so only a built-in callee of this call sets it.
            narrowingFunction = null;

            IList<GmlCompositeType> argumentTypes;
            IList<bool> argumentOptional = null;
            GmlType resultType;
            int minArgs, maxArgs;
            bool pure;
            SolbeTec.Resources.GMEvent defEvent = null; // If not null, we're a defined event. Only works for event_inherited, event_perform, and event_user
            ResourceContext callingCtx = null;
            int coerceArgs = -1;
            // Handles a function or script asset with a context. A dirty context is reparsed
            // first, so its parameters, documentation and return type are current.
            if ((retType.Type == eGmlType.Function || retType == GmlType.ScriptAsset) && retType.Context != null)
            {
                var fun = retType.Context.Meta;
                if (retType.Context.IsDirty)
                    retType.Context.Parse();
                if (fun.Documentation.Deprecated)
                    Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);
                // Calling a non-constructor through `new` raises GM1058 and returns Undefined at
                // once.
                if (InNewExpression && !fun.IsConstructor)
                {
                    Context.RaiseLintMessage(expression.FunctionExpression.StartToken, expression.FunctionExpression.EndToken,
                        "GM1058", resultExpressionName);
                    functionCallStack--;
                    return GmlType.Undefined;
                }

                // maxArgs is the parameter count, and minArgs counts parameters with neither an
                // initializer nor the optional flag. A vararg parameter sets both to -1, and no
                // further parameters are counted. For example, (a, b = 1) accepts 1 or 2
                // arguments.
                argumentTypes = new GmlCompositeType[fun.Parameters.Count];
                minArgs = 0;
                maxArgs = fun.Parameters.Count;
                for (int i = 0; i < fun.Parameters.Count; ++i)
                {
                    var param = fun.Parameters[i];
                    argumentTypes[i] = param.Type;
                    if (minArgs != -1)
                    {
                        if (param.IsVarArg)
                        {
                            minArgs = -1;
                            maxArgs = -1;
                        }
                        else
                        {
                            if (param.Initializer == null && !param.IsOptional)
                                minArgs++;
                        }
                    }
                    // Parameters with initializers are flagged, so an Undefined or non-variable
                    // argument for them passes the type check.
                    if (param.Initializer != null)
                    {
                        argumentOptional ??= new bool[fun.Parameters.Count];
                        argumentOptional[i] = true;
                    }
                }
                pure = fun.Documentation.Pure;
                resultExpressionName = retType.Context.Name;
                resultType = fun.ReturnType;
                callingCtx = fun.Context;

                // Records who calls this function in the project's FunctionParentContexts map: the
                // object for an event, otherwise the context's name. The set is created on first
                // use.
                if (!Context.Project.FunctionParentContexts.TryGetValue(fun.Context.Name, out var parents))
                {
                    parents = new HashSet<string>();
                    Context.Project.FunctionParentContexts.Add(fun.Context.Name, parents);
                }
                if (Context.Type == ContextType.Event)
                {
                    if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out var gmObjRef))
                        parents.Add(gmObjRef.Name);
                }
                else
                    parents.Add(Context.Name);
            }
            else if (retType.Type == eGmlType.Function && retType.Specifier != null && LanguageSpec.Spec.TryGetFunction(retType.Specifier, out var existingFunction))
            {
                // A built-in callee becomes narrowingFunction, so is_* checks on its arguments and
                // an enclosing typeof/instanceof comparison can narrow.
                narrowingFunction = existingFunction;
                if (existingFunction.Deprecated)
                    Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);

                argumentTypes = new GmlCompositeType[existingFunction.Parameters.Count];
                for (int i = 0; i < existingFunction.Parameters.Count; ++i)
                {
                    var param = existingFunction.Parameters[i];
                    argumentTypes[i] = param.ToRuntimeType();
                    // When several parameters are flagged Coerce, the last one becomes coerceArgs.
                    if (param.Coerce)
                        coerceArgs = i;
                }

                minArgs = existingFunction.MinArguments;
                maxArgs = existingFunction.MaxArguments;
                resultType = existingFunction.GetReturnRuntimeType();
                pure = existingFunction.Pure;

                // Inside a Create event, event_inherited, event_perform and event_user are
                // resolved to the event they run. The calling context becomes that event's object,
                // so its instance variables are merged into the caller below.
                if (Context.Type == ContextType.Event && Context.Container is GMEvent gevt && gevt.eventType == (int)EventType.Create)
                {
                    var curObject = gevt.parent as GMObject;
                    if (existingFunction.Name == "event_inherited")
                    {
                        defEvent = curObject.FindInheritedEvent(gevt, out _);
                    }
                    else if (existingFunction.Name == "event_perform" && callArgs.Count >= 2)
                    {
                        defEvent = ObjectUtility.EventFromExpressions(callArgs[0], callArgs[1]);
                    }
                    else if (existingFunction.Name == "event_user" && callArgs.Count >= 1 && callArgs[0] is NumberExpression num)
                    {
                        // event_user(n) looks up Other event number n + 10 and falls back to the
                        // inherited event; for example, event_user(2) searches Other event 12.
                        defEvent = curObject.FindEvent((int)EventType.Other, (int)num.Value + 10, null);
                        if (defEvent == null)
                            defEvent = curObject.FindInheritedEvent(gevt, out _);
                    }
                    if (defEvent != null && Context.Project.Contexts[defEvent] is ResourceContext evtCtx)
                        Context.Project.Contexts.TryGetObjectFromEvent(evtCtx, out callingCtx);
                }
            }
            else if (retType.Type == eGmlType.Function && retType.Specifier != null && Context.Project.ExtensionFunctions.TryGetValue(retType.Specifier, out var func))
            {
                // Extension functions start with minArgs -1. maxArgs is the parameter count only
                // for an undocumented, non-vararg function, and -1 otherwise. Documented defaults
                // flag parameters optional.
                minArgs = -1;
                maxArgs = func.Documentation == null ? func.IsVarArg ? -1 : func.Parameters.Count : -1;
                argumentTypes = new GmlCompositeType[func.Parameters.Count];
                for (int i = 0; i < func.Parameters.Count; ++i)
                {
                    var jsDoc = func.Documentation?.Parameters.ElementAtOrDefault(i);
                    var paramType = func.Parameters[i];
                    argumentTypes[i] = paramType;
                    if (minArgs != -1 && jsDoc != null)
                    {
                        if (jsDoc.Name == "...")
                        {
                            minArgs = -1;
                            maxArgs = -1;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(jsDoc.Default) && !jsDoc.IsOptional)
                                minArgs++;
                        }
                    }
                    if (!string.IsNullOrEmpty(jsDoc?.Default))
                    {
                        argumentOptional ??= new bool[func.Parameters.Count];
                        argumentOptional[i] = true;
                    }
                }
                resultType = func.ReturnType;
                pure = func.IsPure;
            }
            else if (retType.Type == eGmlType.Function || retType.Type == eGmlType.Any)
            {
                // An untyped callee, meaning a Function with no context or known specifier, or
                // Any, disables count and type checks and returns Any.
                argumentTypes = null;
                minArgs = -1;
                maxArgs = -1;
                resultType = GmlType.Any;
                pure = false;
            }
            else
            {
                // It's possible that the prior identifier was not properly declared, so we allow it and mark it as a function.
                if (functionResult != null && (retType.Type == eGmlType.ArgumentIdentity || retType.Type == eGmlType.Undefined || retType.Type == eGmlType.Real))
                {
                    // A Real callee raises GM1060. In each accepted case the callee variable is
                    // retyped to a bare Function, so later calls through it take the untyped
                    // branch above.
                    if (retType.Type == eGmlType.Real)
                        Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1060", retType.Type);
                    functionResult.Type = new GmlType(eGmlType.Function);
                    argumentTypes = null;
                    minArgs = -1;
                    maxArgs = -1;
                    resultType = GmlType.Any;
                    pure = false;
                }
                else
                {
                    // Any other callee type raises GM1021 and returns Undefined after undoing the
                    // call counter.
                    functionCallStack--;

                    Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1021", resultExpressionName);
                    return eGmlType.Undefined;
                }
            }


            // Under `new`, the result is a Struct named after the constructor. It is bound to the
            // constructor's context, or to a fresh anonymous struct context named by the call's
            // line and column. callingCtx is then cleared, so the merge below is skipped.
            var newExpr = InNewExpression;
            if (newExpr)
            {
                if (callingCtx != null)
                    resultType = new GmlType(eGmlType.Struct, resultExpressionName, callingCtx);
                else
                    resultType = new GmlType(eGmlType.Struct, resultExpressionName,
                                    new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project,
                                        $"anon_struct_{expression.Token.Line}_{expression.Token.Column}"));
                callingCtx = null;
            }

            // When the callee's context differs from Context, its instance variables are copied
            // into the caller's owner: the function itself, self for a script, or the event's
            // object. Existing names are kept, and each copy made from a non-Create event raises
            // GM2016.
            if (callingCtx != null && Context != callingCtx)
            {
                // HACK: We're cheesing Event String Slots.
                // Slots 10-25 are generally going to be scripts, a couple of which may use var closures in an Event that aren't reflected in the Object
                // In these cases, we propagate parent contexts so that globals may be created in both.
                ResourceContext curCtx;
                if (Context.Type == ContextType.Function)
                    curCtx = Context;
                else if (Context.Type == ContextType.Script)
                    curCtx = SelfContext;
                else
                    Context.Project.Contexts.TryGetObjectFromEvent(Context, out curCtx);

                if (curCtx != null && callingCtx != curCtx)
                {
                    // Force-Add
                    foreach (var v in callingCtx.Meta.InstanceVariables.Values)
                    {
                        if (!curCtx.Meta.InstanceVariables.ContainsKey(v.Identifier))
                        {
                            curCtx.Meta.InstanceVariables[v.Identifier] = new GmlVariable(v);
                            if (Context.Container is GMEvent ev && ev.eventType != 0)
                            {
                                Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM2016", v.Identifier);
                            }
                        }
                    }
                }

                // HACK: We're cheesing Event Strings Slots!!! Slot 7 is inherited, so it must sync to 10-25.
                if (curCtx != null && defEvent?.eventType == (int)EventType.Other)
                {
                    // When the resolved event is an Other event numbered 10 to 25, its named
                    // non-constructor functions are exposed as Function instance variables on the
                    // caller's owner.
                    var evIdx = (int)defEvent.eventNum;
                    if (evIdx >= 10 && evIdx <= 25)
                    {
                        if (Context.Project.Contexts[defEvent] is ResourceContext evCtx && evCtx != curCtx)
                        {
                            // Force-Add
                            foreach (var v in evCtx.Meta.Functions)
                            {
                                if (!v.Meta.IsAnonymous && !v.Meta.IsConstructor)
                                {
                                    var name = v.Name;
                                    // The "$$" mangling prefix is stripped, so a function
                                    // registered as obj$$f is exposed as f.
                                    var varIdx = name.LastIndexOf("$$", StringComparison.Ordinal);
                                    if (varIdx > 0)
                                    {
                                        name = name.Substring(varIdx + 2, name.Length - varIdx - 2);
                                    }

                                    if (!curCtx.Meta.InstanceVariables.ContainsKey(name))
                                    {
                                        curCtx.Meta.InstanceVariables[name] = new GmlVariable(v.DeclarationToken, new GmlType(eGmlType.Function, v), curCtx);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Perform argument count checking
            var argCount = callArgs.Count;
            // More arguments than maxArgs raise GM1019. Otherwise fewer than minArgs raise GM1020.
            // A bound of -1 is never checked.
            if (maxArgs != -1 && argCount > maxArgs)
            {
                Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1019", resultExpressionName, maxArgs, argCount);
            }
            else if (minArgs != -1 && argCount < minArgs)
            {
                Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1020", resultExpressionName, minArgs, argCount);
            }
            // A pure call with a non-Undefined result used as a bare statement, outside any
            // assignment or condition, raises GM2022.
            if (!IsAssignment && !IsConditional && pure && resultType != eGmlType.Undefined)
            {
                Context.RaiseLintMessage(expression.FunctionToken, expression.EndToken, "GM2022");
            }



            // Arguments are visited as values. newStack is lowered meanwhile, so a call nested in
            // an argument of a `new` call is not treated as constructed.
            conditionalStack++;

            if (newExpr)
                newStack--;

            // The pending binding name is hidden during arguments, so a function literal passed as
            // an argument is looked up under its own name.
            var preCall = currentVarDeclIdent;
            currentVarDeclIdent = null;
            // Argument whose type is coerced from the types of the other arguments
            GmlVariable coerceVar = null;
            GmlType coerceType = null;
            // Result type before any refinement from the arguments
            var origIdentity = resultType;

            // Arguments past the typed list are checked against ArgumentIdentity, which always
            // passes, when maxArgs is -1; otherwise typeReq stays null and the argument is not
            // type-checked.
            for (int i = 0; i < argCount; ++i)
            {
                var arg = callArgs[i];
                var typeReq = argumentTypes != null && i < argumentTypes.Count ? argumentTypes[i] : null;
                if (typeReq == null && maxArgs == -1)
                {
                    typeReq = GmlCompositeType.ArgumentIdentity;
                }

                GmlType rhsType;
                GmlVariable result;

                GmlType lhsConditional;
                // For an is_* built-in inside a narrowing scope, the tested type becomes a
                // narrowing for the argument variable.
                if (narrowingFunction != null && narrowingScope != null)
                {
                    lhsConditional = narrowingFunction.Name switch
                    {
                        "is_string" => eGmlType.String,
                        "is_bool" => eGmlType.Bool,
                        "is_real" or "is_numeric" or "is_int32" or "is_int64" or "is_nan" or "is_infinity" => eGmlType.Real,
                        "is_array" or "is_matrix" or "is_vec3" or "is_vec4" => eGmlType.Array,
                        "is_struct" => eGmlType.Struct,
                        "is_ptr" => eGmlType.Pointer,
                        "is_method" => eGmlType.Function,
                        "is_undefined" => eGmlType.Undefined,
                        _ => null,
                    };
                }
                else
                    lhsConditional = null;

                // While such an argument is visited, Visit(ArrayExpression) keeps the collection
                // type instead of stepping down to the element type.
                if (lhsConditional != null)
                    retainArrayReferenceStack++;
                (rhsType, result) = AcceptVar(arg);
                if (lhsConditional != null)
                    retainArrayReferenceStack--;

                if (rhsType != null)
                {
                    if (narrowingFunction != null && result != null)
                    {
                        // Subscript and accessor arguments do not replace narrowingVar. For them
                        // the narrowing becomes the collection type with Any elements instead of
                        // the tested type.
                        var isCollectionAccessor = arg is ArrayExpression || arg is AccessorExpression;
                        if (!isCollectionAccessor)
                            narrowingVar = result;
                        if (lhsConditional != null && narrowingVar != null)
                        {
                            if (isCollectionAccessor)
                                lhsConditional = new GmlType(GmlType.IsCollectionType(rhsType.Type) ? rhsType.Type : eGmlType.Array, eGmlType.Any);
                            narrowingScope.narrows.Add(new NarrowingType(narrowingVar, lhsConditional));
                        }
                    }

                    // A call typed Instance whose parameter accepts an object asset, and that
                    // receives one, returns an Instance Id bound to that object's context. Later
                    // member access then resolves that object's variables.
                    if (origIdentity == GmlType.Instance && typeReq != null && typeReq.IsAny(GmlType.ObjectAsset) && rhsType == GmlType.ObjectAsset)
                    {
                        resultType = new GmlType(eGmlType.Id, "Instance", rhsType.Context);
                    }

                    // Functions returning ArgumentIdentity or ArrayArgIdentity take their result
                    // type from their arguments. Each argument at an untyped parameter position
                    // refines it, and two argument types that cannot be compared at runtime
                    // collapse it to Any.
                    if (origIdentity == eGmlType.ArgumentIdentity || origIdentity == GmlType.ArrayArgIdentity)
                    {
                        // Arity 0: If top-level is unknown, just cast
                        // Arity 1: If top-level is known assign, if not known typeof unknown assign, otherwise assign unknown
                        if (typeReq == null || typeReq.IsOnly(eGmlType.ArgumentIdentity))
                        {
                            if (resultType == GmlType.ArrayArgIdentity)
                                resultType = new GmlType(eGmlType.Array, rhsType, Context);
                            else if (resultType == eGmlType.ArgumentIdentity)
                                resultType = rhsType;
                            else if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, resultType, rhsType))
                                resultType = GmlType.Any;
                        }
                        // Arity 2: If top-level known and constant exists assign constant otherwise no-op
                        else if (typeReq.IsOnly(eGmlType.Constant))
                        {
                            if ((arg is IdentifierExpression iep) && LanguageSpec.Spec.TryGetConstant(iep.Value, out var constType))
                                resultType = constType.BackingType;
                        }
                        else if (typeReq.Types.Count == 1 && GmlType.IsCollectionType(typeReq.Types[0]) && GmlType.IsCollectionType(rhsType))
                        {
                            // This is an operation to handle array_push and such, we're just trying to type the array at the time of argument identity declaration.
                            resultType = rhsType.ElementType ?? GmlType.Any;
                        }
                    }

                    // The argument at the coerce position is the variable to retype.
                    // ArgumentIdentity parameters contribute their argument types, which collapse
                    // to Any when they disagree. An Any-only first parameter sets the type to Any.
                    if (coerceArgs == i)
                        coerceVar = result;

                    if (coerceArgs != -1 && typeReq != null)
                    {
                        if (typeReq.IsOnly(eGmlType.ArgumentIdentity))
                        {
                            if (coerceType == null)
                                coerceType = rhsType;
                            else if (coerceType.Type != eGmlType.Any && coerceType != rhsType)
                                coerceType = GmlType.Any;
                        }
                        else if (i == 0 && typeReq.IsOnly(eGmlType.Any))
                        {
                            coerceType = typeReq.Types[0];
                        }
                    }

                    ValidateArgumentResourceReference(typeReq, result, arg);
                    // A variable argument that can be promoted to the single parameter type takes
                    // that type, both on the variable and for the check below.
                    if (result != null && typeReq != null && typeReq.Types.Count == 1 && rhsType != eGmlType.Undefined && GmlType.IsPromotable(rhsType, typeReq.Types[0]))
                    {
                        result.Type = typeReq.Types[0];
                        rhsType = result.Type;
                    }

                    // An optional parameter accepts an Undefined argument or an argument that
                    // produced no variable.
                    var isUndefinableType = argumentOptional != null && i < argumentOptional.Count
                        && argumentOptional[i] && (result == null || rhsType == eGmlType.Undefined);
                    ValidateLegalParameterArgumentTypesMatch(typeReq, rhsType, arg, isUndefinableType);
                    // A hack to ensure that is_undefined does not cause a value to be assumed undefined in the current scope.
                    if (resultExpressionName == "is_undefined" && i == 0 && result != null && result.Context == LocalContext)
                        MarkParameterIgnored(result.Identifier);
                }
            }
            // After all arguments, the coerced variable takes coerceType. For a collection it
            // becomes the element type, and a conflict raises GM1043 (unless this is the narrowing
            // variable) and widens elements to Any. Otherwise it becomes the variable's own type
            // when promotable. For example, an Array with no element type coerced with Real
            // becomes Array of Real.
            if (coerceVar != null && coerceType != null)
            {
                if (GmlType.IsCollectionType(coerceVar.Type))
                {
                    if (coerceVar.Type.ElementType == null || GmlType.IsPromotable(coerceVar.Type.ElementType, coerceType))
                        coerceVar.Type = new GmlType(coerceVar.Type, coerceType);
                    else if (coerceVar.Type.ElementType != eGmlType.Any && coerceVar.Type.ElementType != coerceType)
                    {
                        var newType = new GmlType(coerceVar.Type, GmlType.Any);
                        if (narrowingVar != coerceVar)
                            Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1043", coerceVar.Type, newType);
                        coerceVar.Type = newType;
                    }
                }
                else if (GmlType.IsPromotable(coerceVar.Type, coerceType))
                {
                    coerceVar.Type = coerceType;
                }
            }

            // An ArrayArgIdentity that no argument refined leaves the call as a plain Array.
            if (resultType == GmlType.ArrayArgIdentity)
            {
                resultType = eGmlType.Array;
            }

            currentVarDeclIdent = preCall;

            if (newExpr)
                newStack++;

            conditionalStack--;
            functionCallStack--;

            // The pseudo-variable lets callers receive a result variable; Visit(DeleteExpression)
            // recognises a call result by this identifier.
            variableStack.Push(new GmlVariable("$$return_value$$", resultType, Context));
            return resultType;
        }
        private void ValidateArgumentResourceReference(GmlCompositeType paramType, GmlVariable arg, Expression argExpr)
        {
        }
        /// <summary>
        /// Scores the argument against each alternative in the parameter's union and reports the
        /// worst score only when no alternative scores 0. For example, a Real argument for a
        /// parameter typed Id or Real scores 1, then 0, so nothing is raised.
        /// </summary>
        private void ValidateLegalParameterArgumentTypesMatch(GmlCompositeType paramType, GmlType argType, Expression argExpr, bool isUndefinable)
        {
            // Mark 0: Early exit if nullptr or known correct
            if (paramType == null || argType == null || paramType.IsOnly(argType))
            {
                return;
            }

            // Special types that we choke on
            if (paramType.IsOnly(eGmlType.ArgumentIdentity) || paramType.IsOnly(eGmlType.Any))
            {
                return;
            }
            if (argType.Type == eGmlType.ArgumentIdentity || argType.Type == eGmlType.Any)
            {
                // We really can't accurately predict -arg0- of a function
                // So, why bother guessing? We choke here as well.
                return;
            }

            // Specifier of the last mismatched constant class, shown in GM1044's message.
            string constantSpec = null;

            int highMatchResult = 0;
            for (var i = 0; i < paramType.Types.Count; i++)
            {
                var type = paramType.Types[i];
                if (type == null)
                    continue;

                int matchResult;

                // An Undefined argument always fits an undefinable parameter. The
                // $$implicit_argument$$ identifier on a required parameter scores 4.
                if (isUndefinable && argType == eGmlType.Undefined)
                    matchResult = 0;
                else if (!isUndefinable && argExpr is IdentifierExpression { Value: "$$implicit_argument$$" })
                    matchResult = 4;
                else
                {
                    // A Real passed where an Id, an Asset or a non-Color constant is expected
                    // scores 1.
                    if (type.Type == eGmlType.Id && argType == eGmlType.Real
                        || type.Type == eGmlType.Asset && argType == eGmlType.Real
                        // Color just seems to be an easily toggled constant
                        || (type.Type == eGmlType.Constant && type.Specifier != "Color" && argType == eGmlType.Real))
                    {
                        // This is OK per GM
                        matchResult = 1;
                    }
                    else if (type.Type == eGmlType.Constant && type != argType)
                    {
                        if (type.Specifier == "Color" && argType == eGmlType.Real) // Colors are secretly reals
                            matchResult = 0;
                        else
                        {
                            // Any other value for a constant class scores 3 and remembers that
                            // class for the message.
                            constantSpec = type.Specifier;
                            matchResult = 3;
                        }
                    }
                    else if (type.Type == eGmlType.Struct && argType == eGmlType.Real && type.Context == argType.Context)
                    {
                        // Enum values are reals
                        matchResult = 0;
                    }
                    else if (type.Type == eGmlType.Struct && type.Specifier == argType.Context?.Name && argType == eGmlType.Real)
                    {
                        // A Real also fits a struct parameter whose specifier names the argument's
                        // context.
                        matchResult = 0;
                    }
                    else if ((type.Type == eGmlType.ColorConstant || type.Type == eGmlType.Colour)
                        && argType == eGmlType.Real && argExpr is NumberExpression nume && nume.Value < 0)
                    {
                        // A negative number literal fits a colour parameter.
                        matchResult = 0;
                    }
                    else if (type.Type == eGmlType.Asset && type.Specifier == null && argType.Type == eGmlType.Asset)
                    {
                        // Generic assets
                        matchResult = 0;
                    }
                    else
                    {
                        // eGmlType values from ArrayArgIdentity upward are outside the table. They
                        // match only on equal type and specifier, and an Undefined argument always
                        // matches them.
                        if (type.Type >= eGmlType.ArrayArgIdentity || argType.Type >= eGmlType.ArrayArgIdentity)
                        {
                            // Compound types
                            matchResult = type.Type == argType.Type && type.Specifier == argType.Specifier ? 0 : 2;
                            if (argType == eGmlType.Undefined)
                                matchResult = 0;
                        }
                        else
                        {
                            matchResult = ParameterArgumentMatchTable[(int)type.Type, (int)argType.Type];
                        }
                    }
                }

                // A perfect alternative ends the search; otherwise the highest score seen so far
                // is kept.
                if (matchResult == 0)
                {
                    highMatchResult = 0;
                    break;
                }
                highMatchResult = Math.Max(highMatchResult, matchResult);
            }

            // Scores 1 to 4 map to GM1029, GM1041, GM1044 and GM1005 in turn; a final 0 raises
            // nothing.
            if (highMatchResult == 1) // Dangerous
                Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1029", argType, paramType);
            else if (highMatchResult == 2) // Mismatch
                Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1041", paramType, argType);
            else if (highMatchResult == 3) // Constant Class Mismatch
                Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1044", LanguageSpec.Spec.GetConstantClassMembersDisplayString(constantSpec));
            else if (highMatchResult == 4) // Broken $$implicit_argument$$
                Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1005");
        }

        /// <summary>
        /// Types the struct, array, list, map and grid accessors. It checks the container kind
        /// (GM1028) and steps down to the element type when the value is read. It types an unknown
        /// container from the accessor form. For a struct accessor with a literal key, it looks up
        /// or creates the member in the struct's context.
        /// </summary>
        public GmlType Visit(AccessorExpression expression)
        {
            conditionalStack++;
            (GmlType lType, GmlVariable leftResult) = AcceptVar(expression.Left);
            conditionalStack--;

            // Instances count as structs, so `[$ ]` on an Instance is accepted and members are
            // looked up in its context.
            bool isStruct = lType.Type == eGmlType.Struct || lType == GmlType.Instance;
            bool steppedDown = false;
            // If we have accessor [], are we sure that we're a struct?
            //   yes, it's Struct[VAR]
            // Does that mean, if it's unknown type, error?
            //   no, it could be an instance and not been known.
            if (lType != eGmlType.Any && lType != eGmlType.ArgumentIdentity)
            {
                // Only concrete container types are checked; Any and ArgumentIdentity could be any
                // container.
                if (expression.Type == TokenType.AccessorStruct && !isStruct)
                {
                    Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", eGmlType.Struct, lType);
                }
                else if (expression.Type == TokenType.AccessorArray && lType.Type != eGmlType.Array)
                {
                    Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", eGmlType.Array, lType);
                }
                else if (expression.Type == TokenType.AccessorList && (lType.Type != eGmlType.Id || lType.Specifier != "DsList"))
                {
                    Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsList, lType);
                }
                else if (expression.Type == TokenType.AccessorMap && (lType.Type != eGmlType.Id || lType.Specifier != "DsMap"))
                {
                    Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsMap, lType);
                }
                else if (expression.Type == TokenType.AccessorGrid && (lType.Type != eGmlType.Id || lType.Specifier != "DsGrid"))
                {
                    Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsGrid, lType);
                }
                // When read, a non-struct container yields its element type, or ArgumentIdentity
                // if it has none. steppedDown records this so the step is not repeated below.
                if (!isStruct && IsConditional)
                {
                    // save this for later rhs!
                    lType = lType.ElementType ?? eGmlType.ArgumentIdentity;
                    steppedDown = true;
                }
            }
            // A container variable of unknown type is given the accessor's collection type, using
            // the stepped-down type as its element type.
            if (leftResult != null && (leftResult.Type != lType || IsConditional && expression.Type != TokenType.AccessorArray))
            {
                if (leftResult.Type == eGmlType.ArgumentIdentity)
                    leftResult.Type = expression.Type switch
                    {
                        TokenType.AccessorStruct => eGmlType.Struct,
                        TokenType.AccessorArray => new GmlType(eGmlType.Array, lType),
                        TokenType.AccessorList => new GmlType(GmlType.DsList, lType),
                        TokenType.AccessorMap => GmlType.DsMap,
                        TokenType.AccessorGrid => new GmlType(GmlType.DsGrid, lType),
                        _ => eGmlType.ArgumentIdentity
                    };
            }

            if (!isStruct)
            {
                // A 2D array accessor steps down once more for its second index.
                if ((!steppedDown || (expression.Type == TokenType.AccessorArray && expression.IndexY != null)) && IsConditional && GmlType.IsCollectionType(lType))
                    lType = lType.ElementType;
                if (lType == null)
                    lType = eGmlType.ArgumentIdentity;
            }

            conditionalStack++;
            // Indices are visited as values; the X index's type is not used further.
            var idxResultXType = AcceptVarType(expression.IndexX);

            // A struct accessor with a number or string literal key resolves to that member,
            // creating it as Undefined in the struct's context when it is missing. Number keys use
            // their "G" string form, so 1 becomes "1". Other keys give Any.
            if (isStruct)
            {
                var idxStr = (expression.IndexX as NumberExpression)?.Value.ToString("G") ?? (expression.IndexX as StringExpression)?.Value;
                if (!string.IsNullOrEmpty(idxStr) && lType.Context != null)
                {
                    if (!lType.Context.Meta.InstanceVariables.TryGetValue(idxStr, out leftResult))
                    {
                        leftResult = new GmlVariable(idxStr, GmlType.Undefined, lType.Context);
                        lType.Context.Meta.InstanceVariables.Add(idxStr, leftResult);
                    }
                    lType = leftResult.Type;
                }
                else
                    lType = GmlType.Any;
            }

            var idxResultYType = AcceptVarType(expression.IndexY);
            conditionalStack--;
            // A type that differs from the stored variable is returned through a fresh
            // GmlVariable, so the stored entry is not retyped here.
            if (leftResult != null && (leftResult.Type != lType))
                leftResult = new GmlVariable(leftResult.Identifier, lType, leftResult.Context);

            if (leftResult != null)
                variableStack.Push(leftResult);
            return lType;
        }

        public GmlType Visit(ArrayExpression expression)
        {
            // A subscript with no index raises GM1036.
            if (expression.IndexX == null && expression.IndexY == null)
            {
                Context.RaiseLintMessage(expression.Left.Token, "GM1036");
            }

            GmlType arrayType = null;
            GmlVariable arrayResult = null;
            bool isArgumentStargate;
            bool isArgumentStargateSubscript;

            // `argument[n]` registers parameter n through AddParameter (a null index when n is not
            // a literal number) and takes its documented type. These accesses are never stepped
            // down to element types. A second index on `argument` raises GM1036.
            if ((expression.Left as IdentifierExpression)?.Value == "argument")
            {
                var argIdx = (int?)(expression.IndexX as NumberExpression)?.Value;
                var vd = Context.Meta.AddParameter(((IdentifierExpression)expression.Left).Token, argIdx);
                arrayResult = vd?.Local;
                arrayType = vd?.Type.AsSingleOrDefault(eGmlType.Any);
                isArgumentStargate = true;
                isArgumentStargateSubscript = argIdx.HasValue;

                if (expression.IndexY != null)
                {
                    Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1036");
                }
            }
            else
            {
                isArgumentStargate = false;
                isArgumentStargateSubscript = false;
            }

            // Ordinary subscripts, and `argument` registrations that returned no parameter,
            // resolve the left side normally.
            if (arrayType == null || arrayResult == null)
                (arrayType, arrayResult) = AcceptVar(expression.Left);

            int iters = 0;
            conditionalStack++;
            if (expression.IndexX != null)
            {
                AcceptVar(expression.IndexX);
                iters++;
            }
            if (expression.IndexY != null)
            {
                AcceptVar(expression.IndexY);
                iters++;
            }
            conditionalStack--;

            // An untyped identifier that is being indexed is known to be an array.
            if (!isArgumentStargate && arrayResult != null && arrayType == eGmlType.ArgumentIdentity)
                arrayResult.Type = eGmlType.Array;

            // One step per index, only when the value is read and no is_* check is retaining the
            // reference. Non-array concrete types raise GM1028 and become Any. Arrays yield their
            // element type from ElementType, or parsed from the specifier, else ArgumentIdentity.
            // For example, reading a[i, j] on Array of Array of Real steps twice to Real.
            while (!isArgumentStargate && iters-- > 0)
            {
                if (!IsRetainingArrayReference && IsConditional)
                {
                    if (arrayType.Type != eGmlType.Array && arrayType.Type != eGmlType.ArgumentIdentity && arrayType.Type != eGmlType.Any)
                    {
                        Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1028", eGmlType.Array, arrayType);
                        arrayType = GmlType.Any;
                    }
                }
                if (!IsRetainingArrayReference && IsConditional && arrayType.Type == eGmlType.Array)
                {
                    // Store array type in type specifier if possible
                    if (arrayType.ElementType != null)
                        arrayType = arrayType.ElementType;
                    else if (arrayType.Specifier != null)
                        arrayType = GmlType.FromString(arrayType.Specifier, Context.Project);
                    else
                        arrayType = null;
                }

                if (arrayType == null)
                    arrayType = GmlType.ArgumentIdentity;
            }

            if (arrayResult != null)
            {
                // A changed type is returned through a fresh variable unless the left side is
                // itself a subscript or accessor. A whole `argument` array always gets a fresh
                // variable.
                if (arrayResult.Type != arrayType && !IsCollectionOperation(expression.Left) || (isArgumentStargate && !isArgumentStargateSubscript))
                    arrayResult = new GmlVariable(arrayResult.Identifier, arrayType, arrayResult.Context);
                variableStack.Push(arrayResult);
            }
            return arrayType;
        }

        /// <summary>
        /// Resolves a name in a fixed order and pushes the match: built-in variables, built-in
        /// constants, built-in and project functions, built-in and project enums, base-constructor
        /// locals, locals, instance and static variables, the calling context's statics and
        /// instance variables, globals, assets, and extension constants and functions. After a dot,
        /// only the instance, static and calling-context lookups apply. Unknown names become new
        /// variables.
        /// </summary>
        public GmlType Visit(IdentifierExpression expression)
        {
            // An identifier standing alone, outside any condition, assignment or call, raises
            // GM1022.
            if (!(IsConditional || IsAssignment || InFunctionCall))
            {
                Context.RaiseLintMessage(expression.Token, "GM1022");
            }

            if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, SelfContext, LocalContext) && LanguageSpec.Spec.TryGetVariable(expression.Value, out var variable))
            {
                if (variable.Deprecated)
                    Context.RaiseLintMessage(expression.Token, "GM1024", expression.Value);

                // Argument literals register an unindexed parameter and return its documented
                // type.
                if (LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
                {
                    var argId = Context.Meta.AddParameter(expression.Token, null);

                    if (argId != null)
                    {
                        variableStack.Push(argId.Local);
                        return argId.Type.AsSingleOrDefault(eGmlType.Any);
                    }
                }

                GmlType type;
                // `id` is an Instance of the self object, or of the calling object when self is
                // not an object.
                if (expression.Value == "id" && SelfContext.Type == ContextType.Object)
                {
                    type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                }
                else if (expression.Value == "id" && CallingContext?.Type == ContextType.Object)
                {
                    type = new GmlType(eGmlType.Id, "Instance", CallingContext);
                }
                else
                    type = variable.ToRuntimeType();

                // Built-in variables are pushed as owned by SelfContext, the context the
                // assignment checks compare against.
                variableStack.Push(new GmlVariable(variable.Name, type, SelfContext));
                return type;
            }
            if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out var constant))
            {
                if (constant.Deprecated)
                    Context.RaiseLintMessage(expression.Token, "GM1023", expression.Value);

                GmlType type;
                // `self` depends on the self context. A constructor, or a function nested in one,
                // gives the constructor's Struct. A function in an event gives an Instance.
                // Another function gives a plain Struct, a struct context its own Struct, and
                // anything else an Instance of self.
                if (expression.Value == "self")
                {
                    if (SelfContext.Type == ContextType.Function)
                    {
                        // If we're a constructor, then this is ourselves AS a constructor.
                        // Otherwise, we're our parent.
                        var selfCtx = SelfContext.Meta.IsConstructor
                            ? SelfContext : SelfContext.ParentContext;
                        // Try to coax typing out of the function's scope with an identifier.
                        if (selfCtx.Meta.IsConstructor)
                            type = new GmlType(eGmlType.Struct, selfCtx.Name, selfCtx);
                        else if (selfCtx.Type == ContextType.Event)
                            type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                        else
                            type = eGmlType.Struct;
                    }
                    else if (SelfContext.Type == ContextType.Struct)
                        type = new GmlType(eGmlType.Struct, SelfContext.Name, SelfContext);
                    else
                        type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                }
                else if (expression.Value == "other")
                    type = new GmlType(eGmlType.Id, "Instance", OtherContext);
                else if (expression.Value == "global")
                    type = new GmlType(eGmlType.Struct, Context.Project.Global);
                else
                    type = constant.ToRuntimeType();
                variableStack.Push(new GmlVariable(constant.Name, type, SelfContext));
                return type;
            }
            // Built-in function names are typed by name only. Visit(CallExpression) later looks
            // the specifier up in LanguageSpec.
            if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out _))
            {
                var mFunc = new GmlType(eGmlType.Function, expression.Value);
                variableStack.Push(new GmlVariable(expression.Token, mFunc, SelfContext));
                return mFunc;
            }
            if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var mCFunc))
            {
                var mFunc = new GmlType(eGmlType.Function, mCFunc);
                variableStack.Push(new GmlVariable(expression.Token, mFunc, SelfContext));
                return mFunc;
            }

            // An enum name pushes a variable typed as the enum's Struct, so a following dot
            // resolves members in the enum context, but it returns Real.
            if (!IsDereferencing && LanguageSpec.Spec.TryGetEnumeration(expression.Value, out var enumRef))
            {
                var enumType = enumRef.ToGmlType(Context);
                variableStack.Push(new GmlVariable(expression.Token, enumType, enumType.Context));
                return GmlType.Real;
            }
            if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var CEnumRef))
            {
                var enumType = new GmlType(eGmlType.Struct, CEnumRef);
                variableStack.Push(new GmlVariable(expression.Token, enumType, CEnumRef));
                return GmlType.Real;
            }

            // Locals of a base constructor being visited shadow the current context's own locals.
            if (!IsDereferencing && inheritanceStack.Count > 0 && inheritanceStack.Peek().Meta.LocalVariables.TryGetValue(expression.Value, out var inheritedLocal))
            {
                variableStack.Push(inheritedLocal);
                return inheritedLocal.Type;
            }

            if (!IsDereferencing && LocalVariables.TryGetValue(expression.Value, out var locVal))
            {
                variableStack.Push(locVal);
                return locVal.Type;
            }

            // Instance variables are searched even after a dot, which is how `a.b` finds b in a's
            // context.
            if (InstanceVariables.TryGetValue(expression.Value, out var varVal))
            {
                variableStack.Push(varVal);
                return varVal.Type;
            }
            // Statics are also found after a dot when self is an object, event or function.
            if ((!IsDereferencing || SelfContext?.Type is ContextType.Object or ContextType.Event or ContextType.Function) && StaticVariables.TryGetValue(expression.Value, out var stcVal))
            {
                variableStack.Push(stcVal);
                return stcVal.Type;
            }
            if ((!IsDereferencing || CallingContext?.Type is ContextType.Object or ContextType.Event or ContextType.Function) && CallingContext != null && CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out var cstcVal))
            {
                variableStack.Push(cstcVal);
                return cstcVal.Type;
            }
            // HACK: we're going to check against CallingContext here.
            if (CallingContext != null && CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out var varCallingVal))
            {
                variableStack.Push(varCallingVal);
                return varCallingVal.Type;
            }

            // Names declared with globalvar are kept in the global context's locals.
            if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out var globalVal))
            {
                variableStack.Push(globalVal);
                return globalVal.Type;
            }

            // A room instance gives an Instance of its object, and a particle system gives a
            // ParticleSystem Id. Other non-extension assets give an Asset typed by resource type
            // and bound to their context; extension assets fall through.
            if (!IsDereferencing && ProjectAssetCache.TryGetValue(expression.Value, out var asset))
            {
                GmlType type;
                ResourceContext instCtx;
                if (asset is GMRInstance gmr)
                {
                    Context.Project.Contexts.TryGetObject(gmr.objectId, out instCtx);
                    type = new GmlType(eGmlType.Id, "Instance", instCtx);
                }
                else if (asset is GMRParticleSystem)
                    type = new GmlType(eGmlType.Id, "ParticleSystem");
                else if (asset.GetType() != typeof(GMExtension))
                {
                    if (asset.GetType() == typeof(GMObject))
                        Context.Project.Contexts.TryGetObject(asset, out instCtx);
                    else
                        instCtx = Context.Project.Contexts[asset];
                    type = new GmlType(eGmlType.Asset, asset.resourceType, instCtx);
                }
                else
                    type = null;

                if (type != null)
                {
                    variableStack.Push(new GmlVariable(asset.name, type, Context));
                    return type;
                }
            }

            // Extension constants are untyped, so they come back as Any.
            if (!IsDereferencing && Context.Project.ExtensionConstants.TryGetValue(expression.Value, out var eConst))
            {
                GmlType type = eGmlType.Any;
                variableStack.Push(new GmlVariable(eConst.name, type, SelfContext));
                return type;
            }

            if (!IsDereferencing && Context.Project.ExtensionFunctions.ContainsKey(expression.Value))
            {
                var mFunc = new GmlType(eGmlType.Function, expression.Value);
                variableStack.Push(new GmlVariable(expression.Token, mFunc, SelfContext));
                return mFunc;
            }

            // Global variables are implicitly registered in GML, mark as argument identity and carry on
            // Unfortunately, this assumes at this point (unless inside of a function) that the user has no further ideas as to what this
            // variable is supposed to be. If they do, they'll likely encounter a GM1024 deeper in the code, as -this- decision may result in
            // a poor interpretation of the intent of their code.
            bool isSafeContext = (InWithContext ||
                                    ((Context.Type == ContextType.Function && CallingContext == null) ||
                                    SelfContext == Context.Project.Global));
            // An unknown name read in an unsafe context raises GM1013 with quick fixes, plus
            // GM1030 for an illegal name outside functions. After a dot into an enum it raises
            // GM1014. After a dot in a read, it raises GM1050 when the name is a local of the
            // target context.
            if (IsConditional && !IsDereferencing && !isSafeContext)
            {
                if (Context.Type != ContextType.Function && !LanguageSpec.Spec.IsLegalVariableName(expression.Value))
                {
                    Context.RaiseLintMessage(expression.Token, "GM1030", expression.Value);
                }
                Context.RaiseLintMessage(expression.Token, "GM1013", expression.Value, Context.Name);
                RaiseGM1013QuickFixes(expression);
            }
            else if (IsDereferencing && SelfContext.Type == ContextType.Enum)
            {
                Context.RaiseLintMessage(expression.Token, "GM1014", SelfContext.Name, expression.Value);
            }
            else if (IsDereferencing)
            {
                if (!IsAssignment || IsConditional)
                {
                    if (SelfContext.Meta.LocalVariables.ContainsKey(expression.Value))
                    {
                        Context.RaiseLintMessage(expression.Token, "GM1050", expression.Value);
                    }
                }
            }
            // The new variable is ArgumentIdentity inside with-blocks, in functions without a
            // calling context, or with global self; otherwise it is Undefined.
            var id = new GmlVariable(expression.Token, isSafeContext ? GmlType.ArgumentIdentity : GmlType.Undefined, SelfContext);

            variableStack.Push(id);
            // Only a plain assignment target registers the name, so `hp = 5` in a Create event
            // adds hp to the object's instance variables.
            if (IsAssignment && !IsConditional)
                InstanceVariables.Add(expression.Value, id);

            return id.Type;
        }

        /// <summary>
        /// Resolves a package-scoped asset. It finds the prefab project by its serialised name,
        /// then the resource inside it, raising GM1046 when the package or the asset is missing,
        /// and returns that resource's Asset type.
        /// </summary>
        public GmlType Visit(ScopedIdentifierExpression expression)
        {
            var scope = SelfContext.Project.GMProject.PrefabProjects().FirstOrDefault(x => x.name == expression.PackageIdAndVersion.Serialisation);
            if (scope == null)
            {
                Context.RaiseLintMessage(expression.Token, expression.IdentifierScopeToken, "GM1046", "Prefab", expression.PackageId);
                return GmlType.Undefined;
            }

            var res = scope.FindResourceByName(expression.Identifier, null);
            if (res == null)
            {
                Context.RaiseLintMessage(expression.IdentifierToken, "GM1046", "Asset", expression.Identifier);
                return GmlType.Undefined;
            }

            var type = new GmlType(eGmlType.Asset, res.resourceType);
            if (type != null)
            {
                variableStack.Push(new GmlVariable(res.name, type, Context));
                return type;
            }

            return type ?? GmlType.Undefined;
        }

        /// <summary>
        /// Builds an anonymous struct context named by the literal's line and column. Each member
        /// is typed from its value. Anonymous function members are re-parented to the struct
        /// context through HACK_SetParentContext. Definitions missing a key or a value are skipped.
        /// </summary>
        public GmlType Visit(StructLiteralExpression expression)
        {
            var anonName = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";
            var anonCtx = new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project, anonName);
            Context.Meta.Intellisense.MarkScope(expression, Context, anonCtx);

            // The pending binding name is hidden so a function value inside the literal is looked
            // up under its own name.
            var preCall = currentVarDeclIdent;
            currentVarDeclIdent = null;
            for (int i = 0; i < expression.Definitions.Count; ++i)
            {
                var definition = expression.Definitions[i];
                if (definition.Key != null && definition.Value != null)
                {
                    conditionalStack++;
                    var (varType, _) = AcceptVar(definition.Value);
                    conditionalStack--;
                    var res = new GmlVariable(definition.KeyToken, varType, anonCtx);
                    anonCtx.Meta.InstanceVariables[definition.Key] = res;

                    // Only anonymous functions are re-parented; named ones keep their parent
                    // context.
                    if (varType.Type == eGmlType.Function && varType.Context != null && varType.Context.Meta.IsAnonymous)
                        varType.Context.HACK_SetParentContext(anonCtx);
                }
            }
            currentVarDeclIdent = preCall;

            return new GmlType(eGmlType.Struct, anonCtx);
        }

        /// <summary>
        /// The element type is the first element's type, or Any once a later element differs. For
        /// example, [1, 2] gives Array of Real, [1, "a"] gives Array of Any, and [] gives an Array
        /// with a null element type.
        /// </summary>
        public GmlType Visit(ArrayLiteralExpression expression)
        {
            GmlType type = null;
            foreach (var texpr in expression.Expressions)
            {
                var innerType = AcceptVarType(texpr);
                if (type == null)
                {
                    type = innerType;
                }
                else if (type.Type != eGmlType.Any && type != innerType)
                {
                    type = GmlType.Any;
                }
            }
            return new GmlType(eGmlType.Array, type, Context);
        }

        public GmlType Visit(BooleanExpression expression)
        {
            // Literals outside conditional context, such as a bare statement, raise their own
            // lint: GM1016 here, GM1025 for numbers and GM1027 for strings.
            if (!IsConditional)
            {
                Context.RaiseLintMessage(expression.Token, "GM1016");
            }
            return GmlType.Bool;
        }

        public GmlType Visit(NumberExpression expression)
        {
            if (!IsConditional)
            {
                Context.RaiseLintMessage(expression.Token, "GM1025");
            }

            return GmlType.Real;
        }

        public GmlType Visit(StringExpression expression)
        {
            if (!IsConditional)
            {
                Context.RaiseLintMessage(expression.Token, "GM1027");
            }

            // Template pieces are visited as values. After an embedded expression, the next string
            // piece is skipped, so only embedded expressions are type-checked.
            if (expression.TemplateExpressions != null)
            {
                var expectString = false;
                conditionalStack++;
                for (int i = 0; i < expression.TemplateExpressions.Count; ++i)
                {
                    var texpr = expression.TemplateExpressions[i];
                    if (expectString && texpr is StringExpression)
                    {
                        expectString = false;
                        continue;
                    }
                    AcceptVarType(texpr);
                    expectString = true;
                }
                conditionalStack--;
            }

            return eGmlType.String;
        }

        /// <summary>
        /// newStack makes the inner call return the constructor's Struct type. Accept is called
        /// directly, leaving the call's pushed result for the caller's Accept helper.
        /// </summary>
        public GmlType Visit(NewExpression expression)
        {
            newStack++;
            var newType = expression.FunctionExpression.Accept(this);
            newStack--;

            return newType;
        }

        public GmlType Visit(EndOfScriptExpression expression)
        {
            return eGmlType.Unset;
        }

        /// <summary>
        /// `delete` needs a real variable. A call result or no variable raises GM1052, as does a
        /// variable whose known type is not Struct, Any, ArgumentIdentity or Undefined.
        /// </summary>
        public GmlType Visit(DeleteExpression expression)
        {
            conditionalStack++;
            var (type, result) = AcceptVar(expression.Expression);
            conditionalStack--;

            if (result == null || result.Identifier == "$$return_value$$")
            {
                Context.RaiseLintMessage(expression.Token, "GM1052");
            }
            else if (type == null || type.Type != eGmlType.Struct && type.Type != eGmlType.Any && type.Type != eGmlType.ArgumentIdentity && type.Type != eGmlType.Undefined)
            {
                Context.RaiseLintMessage(expression.Token, "GM1052");
            }
            return null;
        }

        /// <summary>
        /// The catch capture is declared as an ExceptionStruct local before the catch body is
        /// visited. try, catch and finally are visited in that order.
        /// </summary>
        public GmlType Visit(TryCatchFinallyExpression expression)
        {
            AcceptVarType(expression.Try);
            if (expression.Catch != null)
            {
                if (expression.CatchCapture != null)
                {
                    LocalVariables[expression.CatchCapture] = new GmlVariable(expression.CatchCaptureToken, GmlType.ExceptionStruct, LocalContext);
                }
                AcceptVarType(expression.Catch);
            }
            AcceptVarType(expression.Finally);
            return null;
        }

        public GmlType Visit(ThrowExpression expression)
        {
            // The thrown value is read as a value, so a literal or unknown name is treated as a
            // read.
            conditionalStack++;
            AcceptVarType(expression.Expression);
            conditionalStack--;
            return null;
        }

        /// <summary>
        /// loopStack is also raised for switch and with bodies, so break and continue are reported
        /// (GM1000, GM1001) only outside all of those.
        /// </summary>
        public GmlType Visit(BreakExpression expression)
        {
            if (!InLoopStatement)
            {
                Context.RaiseLintMessage(expression.Token, "GM1000");
            }
            return null;
        }

        public GmlType Visit(ContinueExpression expression)
        {
            if (!InLoopStatement)
            {
                Context.RaiseLintMessage(expression.Token, "GM1001");
            }
            return null;
        }

        /// <summary>
        /// The body is visited before the condition, matching execution order, and the condition
        /// collects no narrowing.
        /// </summary>
        public GmlType Visit(DoUntilExpression expression)
        {
            loopStack++;
            AcceptVarType(expression.Body);
            loopStack--;

            conditionalStack++;
            var (condType, condResult) = AcceptVar(expression.Conditional);
            conditionalStack--;

            // An untyped condition variable becomes Bool. A type with an implicit bool-cast lint
            // is reported, and its variable is widened to Any.
            if (condType != eGmlType.Bool)
            {
                if (condType == eGmlType.ArgumentIdentity)
                {
                    if (condResult != null)
                        condResult.Type = eGmlType.Bool;
                }
                else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintArgs))
                {
                    Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintArgs);
                    if (condResult != null)
                        condResult.Type = eGmlType.Any;
                }
            }
            return null;
        }

        public GmlType Visit(ExitExpression expression)
        {
            return null;
        }

        /// <summary>
        /// The initializer is visited outside the loop counter. The condition's narrowings apply to
        /// both the body and the step, which are visited under loopStack.
        /// </summary>
        public GmlType Visit(ForExpression expression)
        {
            AcceptVarType(expression.Initializer);

            conditionalStack++;
            var scope = PushNarrowingScope();
            var (condType, condResult) = AcceptVar(expression.Conditional, true);
            PopNarrowingScope();
            conditionalStack--;

            // A for without a condition skips the bool check.
            if (expression.Conditional != null && condType != eGmlType.Bool)
            {
                if (condType == eGmlType.ArgumentIdentity)
                {
                    if (condResult != null)
                        condResult.Type = eGmlType.Bool;
                }
                else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintArgs))
                {
                    Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintArgs);
                    if (condResult != null)
                        condResult.Type = eGmlType.Any;
                }
            }

            // Narrowings are committed before the body and the step and reset after both, so they
            // do not leak past the loop.
            loopStack++;
            CommitNarrowingScope(scope, expression.Body, expression.Statement);
            AcceptVarType(expression.Body);
            AcceptVarType(expression.Statement);
            ResetNarrowingScope(scope);
            loopStack--;
            return null;
        }

        /// <summary>
        /// Condition narrowings apply to Then, and inverted ones to Else, using the same scope
        /// object.
        /// </summary>
        public GmlType Visit(IfExpression expression)
        {
            conditionalStack++;
            var scope = PushNarrowingScope();
            var (condType, condResult) = AcceptVar(expression.Conditional, true);
            PopNarrowingScope();
            conditionalStack--;

            if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintArgs))
            {
                Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintArgs);
            }
            // A condition of Unset type has its variable widened to Any after the cast lint.
            if (condResult != null && condType == eGmlType.Unset)
                condResult.Type = eGmlType.Any;

            // Reset between the branches restores the original types and pops any pushed
            // self/other contexts before the inverse commit.
            CommitNarrowingScope(scope, expression.Then);
            AcceptVarType(expression.Then);
            ResetNarrowingScope(scope);

            CommitNarrowingScopeInverse(scope, expression.Else);
            AcceptVarType(expression.Else);
            ResetNarrowingScope(scope);
            return null;
        }

        /// <summary>
        /// repeat needs a Real count. An untyped count variable becomes Real, and any other non-Any
        /// type raises GM1041 and widens its variable to Any.
        /// </summary>
        public GmlType Visit(RepeatExpression expression)
        {
            conditionalStack++;
            var scope = PushNarrowingScope();
            var (condType, condResult) = AcceptVar(expression.Conditional, true);
            PopNarrowingScope();
            conditionalStack--;

            if (condType != eGmlType.Real)
            {
                if (condType == eGmlType.ArgumentIdentity)
                {
                    if (condResult != null)
                        condResult.Type = eGmlType.Real;
                }
                else if (condType != eGmlType.Any)
                {
                    Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, "GM1041", eGmlType.Real, condType);
                    if (condResult != null)
                        condResult.Type = eGmlType.Any;
                }
            }

            loopStack++;
            CommitNarrowingScope(scope, expression.Body);
            AcceptVarType(expression.Body);
            ResetNarrowingScope(scope);
            loopStack--;
            return null;
        }

        /// <summary>
        /// Folds each return into the function's return type. Without a documented union, the first
        /// return sets the type while it is still Undefined or ArgumentIdentity. A later return of
        /// a different type must be promotable to a documented type. Otherwise it raises GM1045,
        /// unless either type is Any or the return is ArgumentIdentity.
        /// </summary>
        public GmlType Visit(ReturnExpression expression)
        {
            conditionalStack++;
            GmlType returnType = AcceptVarType(expression.Body) ?? eGmlType.Undefined;
            conditionalStack--;

            var documentedType = Context.Meta.Documentation.ReturnType.Type;
            bool isUnion = documentedType.Count > 1;
            if (!isUnion && (Context.Meta.ReturnType == eGmlType.Undefined || Context.Meta.ReturnType == eGmlType.ArgumentIdentity))
            {
                Context.Meta.ReturnType = returnType;
            }
            else if (Context.Meta.ReturnType != returnType)
            {
                bool isPromotable = false;
                for (int i = 0; !isPromotable && i < documentedType.Count; i++)
                {
                    if (GmlType.GetPromotedIndexType(returnType, documentedType[i], expression.Body) != null)
                        isPromotable = true;
                }

                // A function documented as returning Unset that returns a value of another type
                // raises GM1035 and becomes Any.
                if (documentedType.AsSingleOrDefault(eGmlType.Any) == eGmlType.Unset)
                {
                    Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1035");
                    Context.Meta.ReturnType = eGmlType.Any;
                }
                else if (!isPromotable)
                {
                    if (isUnion && !documentedType.IsAny(returnType) ||
                        !isUnion && returnType != eGmlType.Any && returnType != eGmlType.ArgumentIdentity && Context.Meta.ReturnType != eGmlType.Any)
                    {
                        Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1045", returnType, Context.Meta.ReturnType);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The switch value and every non-default case label are read as values.
        /// </summary>
        public GmlType Visit(SwitchExpression expression)
        {
            conditionalStack++;
            AcceptVarType(expression.Conditional);
            conditionalStack--;

            for (int i = 0; i < expression.Branches.Count; i++)
            {
                var branch = expression.Branches[i];
                for (int j = 0; j < branch.Conditionals.Count; j++)
                {
                    var branchConditional = branch.Conditionals[j];
                    if (branchConditional.CaseToken.Type != TokenType.Default)
                    {
                        conditionalStack++;
                        AcceptVarType(branchConditional.Expression);
                        conditionalStack--;
                    }
                }

                // Bodies run under loopStack, which is what lets break inside a switch pass the
                // break check.
                loopStack++;
                AcceptVarType(branch.Body);
                loopStack--;
            }
            return null;
        }

        /// <summary>
        /// Chooses the target table by declaration kind. globalvar uses the global context's locals
        /// and raises GM1002 when an initializer is present, static uses self's statics, and var
        /// uses locals. Each declared name is stored, overwriting any earlier entry, with its
        /// initializer type or Unset, owned by LocalContext.
        /// </summary>
        public GmlType Visit(VarExpression expression)
        {
            JsDoc documentation;
            Dictionary<string, GmlVariable> variables;
            if (expression.Type == VarExpression.VarDeclType.Global)
            {
                documentation = Context.Project.Global.Meta.Documentation;
                variables = Context.Project.Global.Meta.LocalVariables;
            }
            else if (expression.Type == VarExpression.VarDeclType.Static)
            {
                documentation = Context.Meta.Documentation;
                variables = StaticVariables;
            }
            else
            {
                documentation = Context.Meta.Documentation;
                variables = LocalVariables;
            }

            // Documentation is kept only when the var token's whitespace marks the variables as
            // ignored; each declared name is then added to its ignored list.
            if (!JsDocParser.IsVariableIgnored(expression.Token.Whitespace))
                documentation = null;

            assignmentStack++;
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                var declaration = expression.Declarations[i];
                if (declaration.Name == null)
                    continue;

                if (!LanguageSpec.Spec.IsLegalVariableName(declaration.Name))
                {
                    Context.RaiseLintMessage(declaration.Token, declaration.EndToken, "GM1030", declaration.Name);
                }

                GmlType type;
                if (declaration.Initializer != null)
                {
                    // A function initializer is looked up under the declared variable's name.
                    if (declaration.Initializer is FunctionExpression)
                        currentVarDeclIdent = declaration.Name;
                    if (expression.Type == VarExpression.VarDeclType.Global)
                        Context.RaiseLintMessage(expression.Token, "GM1002");

                    conditionalStack++;
                    type = AcceptVarType(declaration.Initializer);
                    conditionalStack--;
                }
                else
                    type = eGmlType.Unset;

                if (expression.Type == VarExpression.VarDeclType.Global)
                    Context.Meta.AddGlobal(declaration.Name);

                variables[declaration.Name] = new GmlVariable(declaration.Token, type, LocalContext);
                documentation?.AddIgnoredVariable(declaration.Name);
                currentVarDeclIdent = null;
            }
            assignmentStack--;
            return null;
        }

        /// <summary>
        /// The condition's narrowings hold for the body only and are reset after it; a while
        /// without a condition skips the bool check.
        /// </summary>
        public GmlType Visit(WhileExpression expression)
        {
            conditionalStack++;
            var scope = PushNarrowingScope();
            var (condType, condResult) = AcceptVar(expression.Conditional, true);
            PopNarrowingScope();
            conditionalStack--;

            if (expression.Conditional != null && condType != eGmlType.Bool)
            {
                if (condType == eGmlType.ArgumentIdentity)
                {
                    if (condResult != null)
                        condResult.Type = eGmlType.Bool;
                }
                else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintArgs))
                {
                    Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintArgs);
                    if (condResult != null)
                        condResult.Type = eGmlType.Any;
                }
            }

            loopStack++;
            CommitNarrowingScope(scope, expression.Body);
            AcceptVarType(expression.Body);
            ResetNarrowingScope(scope);
            loopStack--;
            return null;
        }

        /// <summary>
        /// The capture must be a struct, Id, asset, Any, unknown, or the all constant, else GM1049
        /// is raised. The body runs with self replaced by the capture's context, or by an anonymous
        /// object or struct context when it has none.
        /// </summary>
        public GmlType Visit(WithExpression expression)
        {
            conditionalStack++;
            var (captureType, captureResult) = AcceptVar(expression.Capture);
            conditionalStack--;

            var type = captureType ?? captureResult?.Type;
            if (!(type.Type == eGmlType.Struct || type.Type == eGmlType.Id || type.Type == eGmlType.Any ||
                  type.Type == eGmlType.Asset || type.Type == eGmlType.ArgumentIdentity || type == GmlType.AllConstant))
            {
                Context.RaiseLintMessage(expression.Capture.StartToken, expression.Capture.EndToken, "GM1049");
            }

            // The previous self becomes OtherContext for the body, because the new context is
            // pushed on top of it.
            if (type?.Context != null)
                contextStack.Push(type.Context);
            else if (type == GmlType.Instance)
                contextStack.Push(new ResourceContext(ContextType.Object, (ResourceBase)null, Context.Project, "$$anon_object$$"));
            else if (type?.Type == eGmlType.Struct)
                contextStack.Push(new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project,
                    $"anon_struct_{expression.Token.Line}_{expression.Token.Column}"));
            else
                contextStack.Push(new ResourceContext(ContextType.Object, (ResourceBase)null, Context.Project, "$$anon_object$$"));

            Context.Meta.Intellisense.MarkScope(expression.Body, Context, SelfContext, OtherContext);

            // withStack makes unknown names in the body ArgumentIdentity rather than reported, and
            // loopStack allows break and continue.
            loopStack++;
            withStack++;
            AcceptVarType(expression.Body);
            withStack--;
            loopStack--;

            contextStack.Pop();
            return null;
        }

        /// <summary>
        /// Works like if, but both branches are values. The result is the Then type, and GM1063 is
        /// raised when the two branch types cannot be compared at runtime.
        /// </summary>
        public GmlType Visit(TernaryExpression expression)
        {
            conditionalStack++;
            var scope = PushNarrowingScope();
            var (condType, condResult) = AcceptVar(expression.Conditional, true);
            PopNarrowingScope();
            conditionalStack--;

            if (condType != eGmlType.Bool)
            {
                if (condType == eGmlType.ArgumentIdentity)
                {
                    if (condResult != null)
                        condResult.Type = eGmlType.Bool;
                }
                else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintArgs))
                {
                    Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintArgs);
                    if (condResult != null)
                        condResult.Type = eGmlType.Any;
                }
            }

            CommitNarrowingScope(scope, expression.Then);
            var thenType = AcceptVarType(expression.Then);
            ResetNarrowingScope(scope);

            CommitNarrowingScopeInverse(scope, expression.Else);
            var elseType = AcceptVarType(expression.Else);
            ResetNarrowingScope(scope);

            if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, thenType, elseType))
            {
                Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1063", thenType, elseType);
            }
            return thenType;
        }

        /// <summary>
        /// Only marks the enum's scope for intellisense; enum members are read from
        /// Context.Project.Enums during identifier resolution.
        /// </summary>
        public GmlType Visit(EnumExpression expression)
        {
            if (expression.Name != null && Context.Project.Enums.TryGetValue(expression.Name, out var enumCtx))
            {
                Context.Meta.Intellisense.MarkScope(expression, enumCtx, enumCtx);
            }
            return null;
        }

        /// <summary>
        /// A stray empty statement raises GM1033.
        /// </summary>
        public GmlType Visit(EmptyExpression expression)
        {
            Context.RaiseLintMessage(expression.Token, "GM1033");
            return eGmlType.Undefined;
        }

        /// <summary>
        /// Statements are visited in order; AcceptVarType keeps variableStack balanced between
        /// them.
        /// </summary>
        public GmlType Visit(BlockExpression expression)
        {
            var expressions = expression.Expressions;
            for (int i = 0, count = expressions.Count; i < count; i++)
            {
                AcceptVarType(expressions[i]);
            }
            return null;
        }

        public GmlType Visit(MacroExpression expression)
        {
            return null;
        }

        /// <summary>
        /// Offers fixes for an unknown name, each as a delegate handed to RaiseQuickFix. In events
        /// it offers an instance variable at the start of the object's Create event, created
        /// through ObjectUtility.CreateEvent when TryGetEvent finds none, or a variable definition
        /// on the object. Everywhere it offers a local declared just before the expression.
        /// </summary>
        private void RaiseGM1013QuickFixes(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }

            Token token = expression.Token;
            string identifier = token.Value;

            // Events skip the local check because the name has already failed the locals lookup.
            if (Context.Type == ContextType.Event)
            {
                // Don't check for locals, as this is definitely not one.
                Context.RaiseQuickFix(token, $"Declare as instance variable in '{Context.Name}'", () =>
                {
                    // Hack: Can't guarantee that the event exists, so we do this every time.
                    if (!Context.Project.Contexts.TryGetEvent(Context.Container.parent, 0, null, out var objCEvent))
                    {
                        var ev = ObjectUtility.CreateEvent(SelfContext, 0, 0);
                        objCEvent = Context.Project.Contexts[ev];
                    }

                    var expr = AstBuilder.Build($"{identifier} = undefined;", token.Resource);
                    XmlRewriteEngine.Stage(AppendExpressionRewriter.AtStart(expr), objCEvent).Commit();
                }, "10_Ungrouped", null);

                Context.RaiseQuickFix(token, $"Declare as Variable Definition in '{Context.Container.parent.name}'", () =>
                {
                    var obj = Context.Container.parent as GMObject;
                    if (obj is null)
                    {
                        return;
                    }
                    ObjectUtility.AddNewProperty(obj, identifier, null);
                    FeatherRuntime.ParseContext(Context);
                }, "10_Ungrouped", null);
            }

            // The local is inserted before this expression, so it is declared before the failing
            // read.
            Context.RaiseQuickFix(token, "Declare as local variable", () =>
            {
                var expr = AstBuilder.Build($"var {identifier} = undefined;", token.Resource);
                XmlRewriteEngine.Stage(AppendExpressionRewriter.BeforeExpression(expr, expression), Context).Commit();
            }, "10_Ungrouped", null);
        }
        /// <summary>
        /// Scans parameters from last to first and sets MaybeOptional on the first name match;
        /// names that are not parameters are ignored.
        /// </summary>
        private void MarkParameterIgnored(string ident)
        {
            for (int i = Context.Meta.Parameters.Count - 1; i >= 0; --i)
            {
                var param = Context.Meta.Parameters[i];
                if (param.Name == ident)
                {
                    param.MaybeOptional = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Visits a child and returns its type with the variable it pushed, if any. Narrowing is
        /// hidden from the child unless allowed, and the caller's scope is restored afterwards. A
        /// null expression yields (null, null).
        /// </summary>
        [DebuggerStepThrough]
        private (GmlType, GmlVariable) AcceptVar(Expression expr, bool allowNarrowing = false)
        {
            if (expr == null)
                return (null, null);

            var currentNarrow = narrowingScope;
            if (!allowNarrowing)
                narrowingScope = null;

            var varStartCount = variableStack.Count;
            var type = expr.Accept(this);
            // A result is popped only when the stack height changed, so a child that pushes
            // nothing cannot take an entry that belongs to an outer visit.
            var result = variableStack.Count > 0 && variableStack.Count != varStartCount ? variableStack.Pop() : null;

            narrowingScope = currentNarrow;

            return (type, result);
        }

        /// <summary>
        /// Works like AcceptVar but discards the pushed variable, keeping variableStack balanced
        /// for visits whose variable is not needed.
        /// </summary>
        [DebuggerStepThrough]
        private GmlType AcceptVarType(Expression expr, bool allowNarrowing = false)
        {
            if (expr == null)
                return null;

            var currentNarrow = narrowingScope;
            if (!allowNarrowing)
                narrowingScope = null;

            var varStartCount = variableStack.Count;
            var type = expr.Accept(this);
            if (variableStack.Count > 0 && variableStack.Count != varStartCount)
                variableStack.Pop();

            narrowingScope = currentNarrow;

            return type;
        }
    }
}
