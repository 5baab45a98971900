/*
 * Keeps a graph of which resource contexts depend on which, and answers ordering queries from it.
 * Add registers or re-flags a context as dirty. Every query first calls ReparseDirtyContexts,
 * which runs two passes over the dirty contexts: a GmlCompilerTopLevel pass, then the nested
 * Visitor. The Visitor walks each syntax tree, resolves identifiers to GmlVariable values and
 * records edges through the Dependency nodes stored in the shared dependencies map.
 * ResolveDependencyOrder and ResolveDependencyOrderFor then run a depth-first post-order sort over
 * those edges, so a context comes after the contexts it depends on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using SwitchExpression = DalroMex.Feather.GML.Parser.Expressions.Statements.SwitchExpression;

namespace DalroMex.Feather;

public sealed class DependencyWalker
{
    /// <summary>
    /// Set by Add and cleared by ReparseDirtyContexts. While it is false, queries skip the reparse
    /// scan entirely. The global node starts with IsDirty true, but it is not walked until some Add
    /// raises this flag.
    /// </summary>
    private bool anyDependencyDirty;

    /// <summary>
    /// One node per registered context. Dependency.AddDependency looks contexts up here and
    /// silently drops any context that is missing, so a context must be registered before edges to
    /// it can be recorded.
    /// </summary>
    private readonly ConcurrentDictionary<ResourceContext, Dependency> dependencies;
    private readonly FeatherProject project;

    public DependencyWalker(FeatherProject project)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        // The global context is seeded here because the Visitor indexes this map with
        // Project.Global directly, and that indexer would throw for a missing key.
        dependencies = new ConcurrentDictionary<ResourceContext, Dependency>
        {
            [project.Global] = new Dependency(project.Global, this)
        };
        this.project = project;
        anyDependencyDirty = false;
    }

    /// <summary>
    /// Re-adding an existing context reuses its node: Reset only raises IsDirty. The node's edge
    /// lists and variable traces are kept, and the next walk only adds to them.
    /// </summary>
    public void Add(ResourceContext context)
    {
        if (!dependencies.TryGetValue(context, out var value))
        {
            value = new Dependency(context, this);
        }
        else
        {
            value.Reset();
        }

        // For a new node this inserts it. For an existing node it writes back the same instance.
        dependencies[context] = value;
        anyDependencyDirty = true;
    }

    /// <summary>
    /// Indexes the list rather than enumerating it, so each entry goes through Add and is flagged
    /// dirty.
    /// </summary>
    public void AddRange(IReadOnlyList<ResourceContext> targetContexts)
    {
        for (var i = 0; i < targetContexts.Count; i++)
        {
            Add(targetContexts[i]);
        }
    }

    /// <summary>
    /// Only the map entry goes. Later lookups and AddDependency calls then ignore this context. The
    /// dirty flag is not raised.
    /// </summary>
    public void Remove(ResourceContext context)
    {
        dependencies.TryRemove(context, out _);
    }

    /// <summary>
    /// Depth-first walk from target over References (contexts that depend on it), Dependencies
    /// (contexts it depends on), or both, returning each reached context once. The target itself is
    /// not added at the start, so it appears only if a cycle leads back to it. Example: if A
    /// depends on B and C depends on A, ResolveLinksTo(B, true, false) returns [A, C].
    /// </summary>
    public List<ResourceContext> ResolveLinksTo(ResourceContext target, bool includeReferences, bool includeDependencies)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));

        // Edges must be current before walking them, so dirty contexts are re-walked first.
        ReparseDirtyContexts();

        var results = new List<ResourceContext>();

        var linkMap = new HashSet<Dependency>();
        // Despite its name this is a LIFO stack, so the traversal is depth-first. The order of
        // results follows that.
        var queue = new Stack<ResourceContext>(4);

        queue.Push(target);

        while (queue.Count > 0)
        {
            var item = queue.Pop();

            // Contexts with no node are skipped. An unregistered target therefore yields an empty
            // list.
            if (!dependencies.TryGetValue(item, out var existing))
                continue;

            if (includeReferences)
            {
                foreach (var reference in existing.References)
                {
                    // Membership is checked before pushing, so no node is emitted or expanded
                    // twice even when the graph has cycles.
                    if (linkMap.Contains(reference)) continue;

                    results.Add(reference.Context);
                    queue.Push(reference.Context);
                    linkMap.Add(reference);
                }
            }

            if (includeDependencies)
            {
                foreach (var dependency in existing.Dependencies)
                {
                    if (linkMap.Contains(dependency)) continue;

                    results.Add(dependency.Context);
                    queue.Push(dependency.Context);
                    linkMap.Add(dependency);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Sorts every registered context so that each one follows everything it depends on. Example:
    /// with A depending on B and B depending on C, the result is [C, B, A]. Inside a cycle the
    /// Visited flags cut the recursion, so the order there depends on which node is reached first.
    /// </summary>
    public List<ResourceContext> ResolveDependencyOrder()
    {
        // The snapshot is taken before the reparse. The Visitor only adds edges and does not add
        // map entries, so the list still covers every node afterwards.
        var all = dependencies.Values.ToList();
        var stack = new List<ResourceContext>(all.Count);

        ReparseDirtyContexts();

        // make contexts "unvisited"
        for (var i = 0; i < all.Count; i++)
        {
            // Visited lives on the shared nodes and persists between calls, so it must be cleared
            // before each sort.
            all[i].Visited = false;
        }

        // for each context, visit our dependencies
        for (var i = 0; i < all.Count; i++)
        {
            var dependency = all[i];
            if (!dependency.Visited)
                TopologicalSort(dependency, stack);
        }

        return stack;
    }

    /// <summary>
    /// Orders just the target and everything that transitively references it. Returns null when the
    /// target has no node. Example: C depends on B, B depends on T, and T depends on X. The
    /// relevant set is [B, C, T] and the sort yields [X, T, B, C]. Cutting everything before T
    /// gives [T, B, C].
    /// </summary>
    public List<ResourceContext> ResolveDependencyOrderFor(ResourceContext target)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));

        ReparseDirtyContexts();

        // make contexts "unvisited"
        foreach (var item in dependencies.Values)
        {
            // Every node is cleared, not only the relevant ones, because TopologicalSort follows
            // Dependencies edges that can leave the relevant set.
            item.Visited = false;
        }

        // lookup relevant contexts given the target
        var contexts = ResolveLinksTo(target, true, false);
        // ResolveLinksTo does not include its start, so the target is appended to be sorted too.
        contexts.Add(target);
        var all = contexts.Select(x =>
        {
            // Contexts without a node yield null here, and the Where filter drops them. An
            // unregistered target therefore never reaches the sort.
            dependencies.TryGetValue(x, out var dep);
            return dep;
        }).Where(x => x != null).ToList();

        var stack = new List<ResourceContext>(all.Count);

        // visit our relevant contexts
        for (var i = 0; i < all.Count; i++)
        {
            var dependency = all[i];
            if (!dependency.Visited)
                TopologicalSort(dependency, stack);
        }

        // lop off the irrelevant visits
        var index = stack.IndexOf(target);
        // The target is missing from the stack only when it had no node. Callers receive null in
        // that case, not an empty list.
        if (index == -1)
        {
            return null;
        }
        // Anything before the target was pulled in only through Dependencies edges, such as X in
        // the example above, and is dropped.
        stack.RemoveRange(0, index);

        return stack;
    }

    /// <summary>
    /// Recursive post-order DFS: a node is appended only after all of its unvisited dependencies.
    /// Recursion depth grows with the longest dependency chain.
    /// </summary>
    private static void TopologicalSort(Dependency context, ICollection<ResourceContext> stack)
    {
        context.Visited = true;

        for (var i = 0; i < context.Dependencies.Count; i++)
        {
            var dependency = context.Dependencies[i];
            if (!dependency.Visited)
                TopologicalSort(dependency, stack);
        }

        stack.Add(context.Context);
    }

    /// <summary>
    /// Both passes filter the same node collection by IsDirty. Every dirty context receives the
    /// GmlCompilerTopLevel visit before any of them receives the dependency Visitor. The Visitor of
    /// one context therefore sees the first-pass results of all other dirty contexts.
    /// </summary>
    private void ReparseDirtyContexts()
    {
        if (!anyDependencyDirty) return;

        // This is every node, not only the dirty ones. The IsDirty checks below do the filtering.
        var dirtyContexts = dependencies.Values;

        foreach (var dependency in dirtyContexts)
        {
            if (!dependency.IsDirty) continue;
            var globalWalker = new GmlCompilerTopLevel(dependency.Context);
            dependency.Context.Visit(globalWalker);
        }

        foreach (var dependency in dirtyContexts)
        {
            if (!dependency.IsDirty) continue;
            var visitor = new Visitor(this, dependency);
            dependency.Context.Visit(visitor);
            // IsDirty is cleared only in the second loop, because that loop relies on the flag
            // still being set from the first.
            dependency.IsDirty = false;
        }
        anyDependencyDirty = false;
    }

    /// <summary>
    /// Walks one context's syntax tree. Each Visit that yields a value pushes one GmlVariable on
    /// variableStack, and AcceptVar pops it for the caller. contextStack holds the scope that
    /// identifiers resolve against: its top is self and the entry beneath is other.
    /// </summary>
    private sealed class Visitor : ContextualVisitor
    {
        /// <summary>
        /// Nesting counters raised and lowered in pairs around sub-visits.
        /// </summary>
        private int assignmentStack;
        private int conditionalStack;
        /// <summary>
        /// Raised while resolving the right side of a dot. Most non-member lookups in
        /// Visit(IdentifierExpression) are then skipped.
        /// </summary>
        private int derefStack;
        /// <summary>
        /// Raised by Visit(NewExpression) so the callee call is typed as a struct.
        /// Visit(CallExpression) lowers it around its arguments.
        /// </summary>
        private int newStack;
        /// <summary>
        /// The identifier currently being assigned. A nested function expression uses it to build
        /// the name of its function context.
        /// </summary>
        private string? currentVarDeclIdent;

        private readonly DependencyWalker walker;

        private readonly Stack<Dependency> contextStack;
        private readonly Stack<GmlVariable> variableStack;

        private Dependency LocalContext { get; }
        /// <summary>
        /// Peek throws on an empty stack. Visit(ScriptExpression) pushes at least one entry on
        /// every branch before visiting anything.
        /// </summary>
        private Dependency? SelfContext => contextStack.Peek();
        /// <summary>
        /// The entry under self, or null when only one scope is on the stack.
        /// </summary>
        private Dependency? OtherContext => contextStack.Skip(1).FirstOrDefault();
        private ResourceContext? CallingContext { get; set; }
        private bool IsAssignment => assignmentStack > 0;
        private bool IsConditional => conditionalStack > 0;
        private bool IsDereferencing => derefStack > 0;
        private bool InNewExpression => newStack > 0;

        public Visitor(DependencyWalker walker, Dependency dependency) : base(dependency.Context)
        {
            LocalContext = dependency;
            this.walker = walker;
            contextStack = new Stack<Dependency>(4);
            variableStack = new Stack<GmlVariable>(4);
            assignmentStack = 0;
            conditionalStack = 0;
            derefStack = 0;
        }

        /// <summary>
        /// Entry for a context's script. It picks the self scope, records structural edges that
        /// follow from where the code lives (events, objects, parents), and then visits the
        /// top-level expressions.
        /// </summary>
        public override int Visit(ScriptExpression expression)
        {
            // Both stacks are reused across visits, so leftovers from a previous script are
            // discarded here.
            variableStack.Clear();
            contextStack.Clear();

            // For collision events the colliding object is pushed first. It then sits beneath self
            // and becomes OtherContext.
            if (Context.Container is GMEvent { eventType: ObjectEvent.Collision } colEvt &&
                colEvt.collisionObjectId != null &&
                Context.Project.Contexts.TryGetObject(colEvt.collisionObjectId!, out var colObj))
            {
                contextStack.Push(walker.dependencies[colObj]);
            }

            // Code on a room instance runs as the instance's object when that object has a
            // context. Otherwise it runs as the context itself. The indexers require that context
            // to be registered in the walker.
            if (Context.Container is GMRInstance inst)
            {
                if (Context.Project.Contexts.TryGetObject(inst.ObjectResource!, out var instObj))
                    contextStack.Push(walker.dependencies[instObj]);
                else
                    contextStack.Push(walker.dependencies[Context]);
            }
            else if (Context.Container is GMEvent evt && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var evtObj))
            {
                contextStack.Push(walker.dependencies[evtObj]);
            }
            else
            {
                contextStack.Push(walker.dependencies[Context]);
            }

            // Create events depend on their object and on the parent object's create event,
            // falling back to the parent object. Collision events also depend on the context of
            // the collided object. Every other event depends on its object's create event, or on
            // the object when it has none.
            if (Context.Container is GMEvent gmEvent && Context.Type == ContextType.Event)
            {
                bool resolveEvent;
                // Hard coded / whatever you want to call it
                if (gmEvent.eventType == ObjectEvent.CreateStage)
                {
                    // Resolve parent event
                    if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out var bottomPrecedenceEvent))
                    {
                        LocalContext.AddDependency(bottomPrecedenceEvent);
                    }

                    // The event's parent must be a GMObject here, or the cast throws.
                    var obj = (GMObject)gmEvent.parent!;
                    if (Context.Project.Contexts.TryGetObject(obj.parentObjectId!, out var parentObjContext))
                    {
                        LocalContext.AddDependency(Context.Project.Contexts.TryGetEvent(parentObjContext.Container, ObjectEvent.CreateStage, null, out var ctxParentEvent)
                            ? ctxParentEvent
                            : parentObjContext);
                    }

                    resolveEvent = false;
                }
                // Hard coded / whatever you want to call it
                else if (gmEvent.eventType == ObjectEvent.Collision)
                {
                    // Resolve collision instance
                    LocalContext.AddDependency(
                        Context.Project.Contexts.FirstOrDefault(x => x.Container == gmEvent.collisionObjectId));
                    // FirstOrDefault may yield null when nothing matches. AddDependency ignores
                    // null.
                    resolveEvent = true;
                }
                else
                {
                    resolveEvent = true;
                }

                if (resolveEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var bottomPrecedence))
                {
                    LocalContext.AddDependency(Context.Project.Contexts.TryGetEvent(bottomPrecedence.Container, ObjectEvent.CreateStage, null, out var ctxEvent)
                        ? ctxEvent
                        : bottomPrecedence);
                }
            }
            else if (Context.Type == ContextType.Object)
            {
                // An object with a parent but no create event of its own depends directly on the
                // parent object.
                if (Context.Container is GMObject { parentObjectId: not null } obj &&
                    !Context.Project.Contexts.TryGetEvent(Context.Container, ObjectEvent.CreateStage, null, out _) &&
                    Context.Project.Contexts.TryGetObject(obj.parentObjectId, out var ctxRoot))
                    LocalContext.AddDependency(ctxRoot);
            }

            // Accept is used instead of AcceptVar, so values pushed by top-level expressions stay
            // on variableStack until the next script visit clears it.
            for (var i = 0; i < expression.Expressions.Count; i++)
                expression.Expressions[i].Accept(this);
            return 0;
        }

        // Evaluate all arguments and body, pass declaration
        public override int Visit(FunctionExpression expression)
        {
            // Visiting the top level expression
            if (Context.RootExpression == expression)
            {
                // Kept for the static and instance lookups of the calling context in
                // Visit(IdentifierExpression).
                CallingContext = Context.CallingContext;
                var visited = new HashSet<ResourceContext>();

                // Finds the closest container that lays outside the relative "scope" of the function
                var parent = Context;
                // Climbs ParentContext until it reaches a scope visible as self. The climb stops
                // at an object, a constructor, a function placed directly in a script, a context
                // without a parent, or one already visited. An event with an object is replaced by
                // that object. Example: a function declared in a create event moves to the event,
                // whose object then stops the climb, so self is the object. The visited set stops
                // a loop if the climb returns to a context it already passed.
                while (parent != null)
                {
                    var cmnParent = parent.ParentContext;

                    // Only these context types are possibly invisible to others as containers
                    if (parent.Type != ContextType.Object &&
                        (parent.Type != ContextType.Function ||
                            (!parent.Meta.IsConstructor &&
                            (cmnParent == null ||
                            cmnParent.Type != ContextType.Script))) &&
                        cmnParent != null &&
                        !visited.Contains(parent))
                    {
                        // If we're trapped in an event, traverse back to try to find an object
                        if (parent.Type == ContextType.Event &&
                            Context.Project.Contexts.TryGetObjectFromEvent(parent, out var visibleObj))
                        {
                            parent = visibleObj;
                        }
                        else
                        {
                            // Mark our visited state, so if we take a step backwards we know not to visit ourselves
                            visited.Add(parent);
                            parent = cmnParent;
                        }
                    }
                    else
                        break;
                }

                // If global context is visible, use it - Otherwise stick to using the context due to
                // limitations caused by the grammar and how we handle function attachments on the
                // compiler side (this will not result in `self` having global variables bound to the
                // dependency context)
                if (parent != null && parent.Type == ContextType.Script)
                {
                    // A script-level scope resolves to the global context, so identifiers in a
                    // script function are looked up against global.
                    parent = Context.Project.Global;
                }

                contextStack.Push(walker.dependencies[parent ?? Context]);

                // HACK:
                // If we are being attached to a base construct, and our dependency context is an event
                // try to resolve what would be our visible struct through inheritance, and attach
                // that to the dependency list.
                if (expression.Base != null && SelfContext!.Context.ParentContext != null)
                {
                    var parentCtx = SelfContext.Context.ParentContext;
                    if (parentCtx.Container is GMEvent { eventType: ObjectEvent.CreateStage } evt &&
                        Context.Project.Contexts.TryGetObjectFromEvent(parentCtx, out var declObjCtx))
                        contextStack.Push(walker.dependencies[declObjCtx]);
                    else
                        contextStack.Push(walker.dependencies[parentCtx]);

                    var baseTypeRes = AcceptVar(expression.Base.FunctionExpression);
                    // The temporary scope is popped before the body is walked, so the body still
                    // sees the self chosen above.
                    contextStack.Pop();
                    LocalContext.AddDependency(baseTypeRes?.Type.Context);
                }

                // Only the root function walks its body here. Nested function expressions are
                // walked when their own context is visited.
                expression.Body.Accept(this);
                return 0;
            }

            // Handle function name creations
            string funcIdent;
            // Rebuilds the name under which the nested function was registered. Inside function
            // foo, `var bar = function(){}` gives "foo$$bar". Inside an event it gives the object
            // name, the event's short name, then "$$bar". Otherwise it is the bare name. An
            // assignment target in currentVarDeclIdent takes priority over the expression's own
            // name.
            if (Context.Type == ContextType.Function)
            {
                funcIdent = $"{Context.Name}$${(currentVarDeclIdent ?? expression.FunctionName)}";
            }
            else if (Context.Type == ContextType.Event &&
                     Context.Project.Contexts.TryGetObjectFromEvent(Context, out var parentCtx))
            {
                // Construct an identifier that matches what we'll actually be creating on the project side
                funcIdent = $"{parentCtx.Name}_{EventNames.GetShortName((GMEvent)Context.Container!, out _, out _)}$${(currentVarDeclIdent ?? expression.FunctionName)}";
            }
            else
            {
                funcIdent = currentVarDeclIdent ?? expression.FunctionName;
            }

            // Declare function dependency to the top level function expression
            if (Context.Project.Contexts.TryGetFunction(funcIdent, out var funcContext) &&
                walker.dependencies.TryGetValue(funcContext, out var funcDependency))
            {
                // The reverse edge is used on purpose: the nested function's context depends on
                // the declaring context, so the declarer sorts first. If both are not registered,
                // nothing is recorded.
                funcDependency.AddDependency(LocalContext.Context);
            }

            return 0;
        }

        // Cannot exist in a vacuum, nullify assignment right away
        public override int Visit(DeleteExpression expression)
        {
            // Raising conditionalStack here only marks nesting. The operand is still recorded as a
            // read (isAssignment false).
            conditionalStack++;
            var varRes = AcceptVar(expression.Expression);
            LocalContext.AddDependency(varRes, false);
            conditionalStack--;
            return 0;
        }

        public override int Visit(TryCatchFinallyExpression expression)
        {
            // Try, catch and finally are visited only for the edges their inner expressions
            // record. No result of their own is traced. AcceptVar accepts a null Finally.
            AcceptVar(expression.Try);
            if (expression.Catch != null)
            {
                AcceptVar(expression.Catch);
            }

            AcceptVar(expression.Finally);
            return 0;
        }

        // Cannot exist in a vacuum, nullify assignment right away
        public override int Visit(ThrowExpression expression)
        {
            conditionalStack++;
            var varRes = AcceptVar(expression.Expression);
            LocalContext.AddDependency(varRes, false);
            conditionalStack--;
            return 0;
        }

        public override int Visit(DoUntilExpression expression)
        {
            // The loop body's result is discarded. The condition is traced as a read.
            AcceptVar(expression.Body);
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        /// <summary>
        /// AcceptVar returns null for absent parts such as an empty initializer or increment, and
        /// AddDependency ignores null. The same holds for the other control-flow visits below.
        /// </summary>
        public override int Visit(ForExpression expression)
        {
            var ret = AcceptVar(expression.Initializer);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Body);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Statement);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        public override int Visit(IfExpression expression)
        {
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Then);
            LocalContext.AddDependency(ret, false);
            // A missing else branch resolves to null and records nothing.
            ret = AcceptVar(expression.Else);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        public override int Visit(RepeatExpression expression)
        {
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Body);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        public override int Visit(ReturnExpression expression)
        {
            if (expression.Body != null)
            {
                var ret = AcceptVar(expression.Body);
                LocalContext.AddDependency(ret, false);
            }

            return 0;
        }

        public override int Visit(SwitchExpression expression)
        {
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            // Each case value and each branch body is traced as a read of the current context.
            for (var i = 0; i < expression.Branches.Count; i++)
            {
                var branch = expression.Branches[i];
                for (var j = 0; j < branch.Conditionals.Count; j++)
                {
                    var condition = branch.Conditionals[j];
                    // Default labels carry no value expression, so they are skipped.
                    if (condition.CaseToken.Type == TokenType.Default)
                        continue;
                    ret = AcceptVar(condition.Expression);
                    LocalContext.AddDependency(ret, false);
                }

                ret = AcceptVar(branch.Body);
                LocalContext.AddDependency(ret, false);
            }

            return 0;
        }

        public override int Visit(VarExpression expression)
        {
            for (var i = 0; i < expression.Declarations.Count; i++)
            {
                var decl = expression.Declarations[i];
                // Nameless declarations and those without an initializer record nothing.
                if (decl.Name == null)
                    continue;
                if (decl.Initializer != null)
                {
                    if (decl.Initializer is FunctionExpression)
                        currentVarDeclIdent = decl.Name;
                    var ret = AcceptVar(decl.Initializer);
                    LocalContext.AddDependency(ret, false);
                }

                // Cleared after every declaration so the name cannot carry over into the next
                // declaration or a later expression.
                currentVarDeclIdent = null;
            }

            return 0;
        }

        public override int Visit(WhileExpression expression)
        {
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Body);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        /// <summary>
        /// `with (x)` resolves x to a context and records a dependency on its create event, or on
        /// the context itself when it has none. While the body is visited, that context is pushed
        /// as self, so identifiers in the body resolve against it.
        /// </summary>
        public override int Visit(WithExpression expression)
        {
            var ret = AcceptVar(expression.Capture);
            LocalContext.AddDependency(ret, false);
            // Nothing is pushed when the capture has no context type. The body then resolves
            // against the current self.
            var resolved = ret?.Type.Context != null;
            if (resolved)
            {
                if (Context.Project.Contexts.TryGetEvent(ret!.Type.Context!.Container!, ObjectEvent.CreateStage, null,
                        out var bottomPrecedence))
                {
                    LocalContext.AddDependency(bottomPrecedence);
                }
                else
                {
                    LocalContext.AddDependency(ret.Type.Context);
                }

                // A captured context without a node cannot be pushed. The flag is dropped so the
                // pop below stays balanced.
                if (!walker.dependencies.TryGetValue(ret.Type.Context, out var captureDep))
                {
                    resolved = false;
                }
                else
                {
                    contextStack.Push(captureDep);
                }
            }

            ret = AcceptVar(expression.Body);
            LocalContext.AddDependency(ret, false);

            if (resolved)
                contextStack.Pop();
            return 0;
        }

        public override int Visit(TernaryExpression expression)
        {
            var ret = AcceptVar(expression.Conditional);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Then);
            LocalContext.AddDependency(ret, false);
            ret = AcceptVar(expression.Else);
            LocalContext.AddDependency(ret, false);
            return 0;
        }

        /// <summary>
        /// Block statements are visited only for their side effects. Any value they leave is popped
        /// and discarded.
        /// </summary>
        public override int Visit(BlockExpression expression)
        {
            for (var i = 0; i < expression.Expressions.Count; i++)
                AcceptVar(expression.Expressions[i]);
            return 0;
        }

        /// <summary>
        /// Only the dot case pushes a result. Assignments, comparisons and arithmetic leave
        /// nothing, so an enclosing AcceptVar on them gets null.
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
                    // For `name = ...` or `name ??= ...` with a plain identifier on the left, the
                    // name is kept so a function expression on the right is registered under it.
                    if (expression.Left is IdentifierExpression { Value: var curVarDeclIdent } &&
                        expression.Operator is TokenType.Assign or TokenType.NullishCoalesceAssign)
                        currentVarDeclIdent = curVarDeclIdent;
                    assignmentStack++;
                    var left = AcceptVar(expression.Left);
                    // The target is traced as a write (isAssignment true).
                    // Dependency.AddDependency then makes every earlier reader of that variable
                    // depend on this context.
                    LocalContext.AddDependency(left, LocalContext, true);

                    conditionalStack++;
                    var right = AcceptVar(expression.Right);
                    // The value side is traced as a read, so this context depends on every earlier
                    // writer of the variables it reads.
                    LocalContext.AddDependency(right, LocalContext, false);
                    conditionalStack--;

                    assignmentStack--;
                    currentVarDeclIdent = null;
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
                    // Comparisons and logical operators trace both operands as reads, like
                    // arithmetic. The raised assignmentStack only marks nesting.
                    assignmentStack++;

                    var left = AcceptVar(expression.Left);
                    LocalContext.AddDependency(left, LocalContext, false);

                    conditionalStack++;
                    var right = AcceptVar(expression.Right);
                    LocalContext.AddDependency(right, LocalContext, false);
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
                    var left = AcceptVar(expression.Left);
                    LocalContext.AddDependency(left, LocalContext, false);

                    conditionalStack++;
                    var right = AcceptVar(expression.Right);
                    LocalContext.AddDependency(right, LocalContext, false);
                    conditionalStack--;
                    break;
                }
                // Member access. The left side resolves first. If it has a context, that context
                // becomes self while the member resolves with dereferencing on, so `obj.hp` looks
                // hp up among obj's members. If the left side has no context and the member is a
                // plain identifier, the member becomes an untyped variable of the current self.
                case TokenType.Dot:
                {
                    var l = AcceptVar(expression.Left);
                    var isTerminalExpr = l?.Type.Context != null || expression.Right is not IdentifierExpression;
                    GmlVariable? right;
                    if (!isTerminalExpr)
                    {
                        var ident = (IdentifierExpression)expression.Right;
                        // This variable is only created, not pushed. It is pushed below only when
                        // the left side resolved.
                        right = new GmlVariable(ident.Token, eGmlType.Any, SelfContext!.Context);
                    }
                    else
                    {
                        derefStack++;
                        if (l?.Type.Context != null)
                        {
                            // An unregistered left context falls back to the current self so the
                            // push and pop below stay balanced.
                            if (walker.dependencies.TryGetValue(l.Type.Context, out var dependency))
                                contextStack.Push(dependency);
                            else
                                contextStack.Push(SelfContext!);
                        }
                        else
                        {
                            contextStack.Push(SelfContext!);
                        }

                        right = AcceptVar(expression.Right);
                        contextStack.Pop();
                        derefStack--;
                    }

                    // Nothing is pushed unless both sides resolved. The dotted expression then
                    // gives its caller null.
                    if (l != null && right != null)
                        variableStack.Push(right);
                    break;
                }
            }

            return 0;
        }

        /// <summary>
        /// Resolves the callee, works out the call's return type and any context the call reaches,
        /// then traces the arguments. Finally it pushes a return-value variable typed with the
        /// result.
        /// </summary>
        public override int Visit(CallExpression expression)
        {
            var indexOfVarToAssign = -1;
            ResourceContext? contextAssociation = null;

            conditionalStack++;
            var funcRes = AcceptVar(expression.FunctionExpression);
            LocalContext.AddDependency(funcRes, false);
            conditionalStack--;

            // If null, usually means we have one of those weird functions Yoyo seems to throw out
            if (funcRes == null) return 0;

            // Only the fallback name can apply here, since funcRes was checked for null above. The
            // name feeds the struct type built for `new` below.
            var funcIdent = funcRes?.Identifier ?? "<unknown>";
            GmlType funcType;
            var funcResType = funcRes.Type;
            // A user function or script asset with a known context: that context becomes the
            // association, and its metadata supplies the return type.
            if ((funcResType == eGmlType.Function || funcResType == GmlType.ScriptAsset) &&
                funcResType.Context != null)
            {
                // Grab the associated context
                contextAssociation = funcResType.Context;
                funcType = contextAssociation.Meta.ReturnType;
                funcIdent = funcResType.Context.Name;
            }
            else if (funcResType.Type == eGmlType.Function && funcResType.Specifier != null)
            {
                // Try to find it's associated special function usage,
                // so we can check if we have to do extra visits to other thingies
                if (LanguageSpec.Spec.TryGetFunction(funcResType.Specifier, out var genFunc))
                {
                    // The last parameter flagged Coerce wins. If parameters 0 and 2 are both
                    // flagged, argument 2 is traced as an assignment.
                    for (var i = 0; i < genFunc.Parameters.Count; i++)
                    {
                        if (genFunc.Parameters[i].Coerce)
                            indexOfVarToAssign = i;
                    }
                    funcType = genFunc.GetReturnRuntimeType();
                }
                else
                {
                    funcType = eGmlType.Undefined;
                }
                // In an object's create event, calls that run other events link this code to the
                // object owning the target event. event_inherited targets the inherited event, and
                // event_perform needs two arguments. event_user needs a numeric literal n and
                // looks up user event subtype n + 10, so event_user(3) looks up 13. If that is
                // missing, it falls back to the inherited event.
                if (Context.Type == ContextType.Event)
                {
                    if (Context.Container is GMEvent
                        {
                            eventType: ObjectEvent.CreateStage
                        } thisEvt &&
                        thisEvt.parent is GMObject thisObj)
                    {
                        GMEvent? targetEvt = null;
                        switch (funcResType.Specifier)
                        {
                            // Static target for inherited events
                            case "event_inherited":
                                targetEvt = thisObj.FindInheritedEvent(thisEvt, out _);
                                break;
                            case "event_perform" when expression.Arguments.Count >= 2:
                                targetEvt = ObjectUtility.EventFromExpressions(expression.Arguments[0], expression.Arguments[1]);
                                break;
                            case "event_user" when expression.Arguments.Count >= 1:
                            {
                                var val = (expression.Arguments[0] as NumberExpression)?.Value;
                                if (val != null)
                                {
                                    targetEvt = thisObj.FindEvent(ObjectEvent.UserDefined, (int)val.Value + 10, null) ??
                                                thisObj.FindInheritedEvent(thisEvt, out _);
                                }
                                break;
                            }
                        }

                        // We have our gmevent, so try to grab the namemanglated version and mark it as associated
                        if (targetEvt != null)
                        {
                            // The context lookup for the event may give null, which is checked
                            // before resolving its object.
                            var eventCtx = Context.Project.Contexts[targetEvt];
                            if (eventCtx != null)
                            {
                                Context.Project.Contexts.TryGetObjectFromEvent(eventCtx, out contextAssociation);
                            }
                        }
                    }
                }
            }
            else
            {
                funcType = eGmlType.Undefined;
            }

            // The flag is captured now because newStack is changed around the arguments below.
            var inNewExpression = InNewExpression;
            if (inNewExpression)
            {
                if (contextAssociation != null)
                {
                    // Inside `new`, the call yields a struct tied to the constructor's context.
                    funcType = new GmlType(eGmlType.Struct, funcIdent, contextAssociation);
                }
                else
                {
                    var fakeContext = new ResourceContext(ContextType.Struct, Context, Context.Container!, Context.Project,
                    $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
                    funcType = new GmlType(eGmlType.Struct, funcIdent, fakeContext);
                }
                // Clearing the association skips the redirect and hoisting below for constructor
                // calls. Visit(NewExpression) records the edge to the struct's context instead.
                contextAssociation = null;
            }

            // Mark dependency as function context instead
            if (contextAssociation != null && Context != contextAssociation)
            {
                if (walker.dependencies.TryGetValue(contextAssociation, out var depContext))
                {
                    // Any edge from the callee back to this context is dropped first. Without
                    // this, AddDependency would refuse the new edge whenever the callee is not a
                    // function context.
                    depContext.RemoveDependency(LocalContext);
                }
                LocalContext.AddDependency(contextAssociation);

                // Hoist assigned instance variables from the new context over to our current one
                // Only functions and events are capable of hoisting
                ResourceContext? assignedContext = null;
                // Only functions and events hoist. An event hoists into its object, and any other
                // context skips this step.
                if (Context.Type == ContextType.Function)
                {
                    assignedContext = Context;
                }
                else if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out var parentObject))
                {
                    assignedContext = parentObject;
                }

                if (assignedContext != null)
                {
                    // Copy over variables from this revisit, if we don't already have it declared
                    foreach (var frameVar in contextAssociation.Meta.InstanceVariables.Values)
                    {
                        // Existing declarations win. Only variables missing from the target are
                        // filled in, each as a new GmlVariable built from the callee's.
                        if (assignedContext.Meta.InstanceVariables.ContainsKey(frameVar.Identifier))
                            continue;
                        var proxVar = new GmlVariable(frameVar);
                        assignedContext.Meta.InstanceVariables[frameVar.Identifier] = proxVar;
                    }
                }
            }

            conditionalStack++;
            // newStack is lowered while arguments are visited, so in `new Foo(bar())` the inner
            // bar() call is not typed as a struct. It is restored afterwards.
            if (inNewExpression) newStack--;
            for (var i = 0; i < expression.Arguments.Count; i++)
            {
                var arg = expression.Arguments[i];
                var ret = AcceptVar(arg);
                // The argument at the coerced parameter index is traced as a write. The others are
                // traced as reads.
                LocalContext.AddDependency(ret, LocalContext, i == indexOfVarToAssign);
            }
            if (inNewExpression) newStack++;
            conditionalStack--;

            // The return value belongs to the current context. AddDependency skips variables of
            // the current context, so this pushes a type for callers without adding edges.
            variableStack.Push(new GmlVariable("$$return_value$$", funcType, Context));
            return 0;
        }

        public override int Visit(AccessorExpression expression)
        {
            // The container and each index are traced as reads. A second index is visited only
            // when present.
            var left = AcceptVar(expression.Left);
            LocalContext.AddDependency(left, false);
            left = AcceptVar(expression.IndexX);
            LocalContext.AddDependency(left, false);
            if (expression.IndexY != null)
            {
                left = AcceptVar(expression.IndexY);
                LocalContext.AddDependency(left, false);
            }

            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            var left = AcceptVar(expression.Left);
            LocalContext.AddDependency(left, false);
            left = AcceptVar(expression.IndexX);
            LocalContext.AddDependency(left, false);
            // AcceptVar returns null for a missing second index, which records nothing.
            left = AcceptVar(expression.IndexY);
            LocalContext.AddDependency(left, false);
            return 0;
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            // The operand is traced as a read, even for increment or decrement operators.
            var left = AcceptVar(expression.Left);
            LocalContext.AddDependency(left, false);
            return 0;
        }

        public override int Visit(PrefixOperatorExpression expression)
        {
            var right = AcceptVar(expression.Right);
            LocalContext.AddDependency(right, false);
            return 0;
        }

        /// <summary>
        /// Tries sources in a fixed order, and the first match pushes one variable. Outside a dot,
        /// the order runs from built-in variables, constants and functions to project functions,
        /// macros and enums. It continues through this context's locals, self's instance and static
        /// variables, and the calling context's statics and instances. It ends with global locals
        /// and project assets. While dereferencing, only member-style sources stay in play.
        /// Anything unmatched falls back to a variable of this context.
        /// </summary>
        public override int Visit(IdentifierExpression expression)
        {
            // (1) Local variable lookup first
            if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, SelfContext!.Context) &&
                LanguageSpec.Spec.TryGetVariable(expression.Value, out var name) &&
                !LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
            {
                var inferredType = name.ToRuntimeType();
                // `id` is typed as an instance of the self object, or of the calling object when
                // self is not an object.
                if (expression.Value == "id" && SelfContext.Context.Type == ContextType.Object)
                {
                    inferredType = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
                }
                else if (expression.Value == "id" && CallingContext?.Type == ContextType.Object)
                {
                    inferredType = new GmlType(eGmlType.Id, "Instance", CallingContext);
                }


                variableStack.Push(new GmlVariable(name.Name, inferredType, SelfContext.Context));
                return 0;
            }

            // (2) Special forms
            if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out var constant))
            {
                GmlType constantType;
                if (expression.Value == "self")
                {
                    // In a function, self is the constructor itself, or else the function's
                    // parent. A constructor gives a struct of that constructor. A parent event
                    // gives an instance of the function's context. Anything else gives an untyped
                    // struct.
                    if (SelfContext.Context.Type == ContextType.Function)
                    {
                        var dede = SelfContext.Context.Meta.IsConstructor
                            ? SelfContext.Context
                            : SelfContext.Context.ParentContext!;
                        if (dede.Meta.IsConstructor)
                            constantType = new GmlType(eGmlType.Struct, dede.Name, dede);
                        else if (dede.Type == ContextType.Event)
                            constantType = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
                        else
                            constantType = eGmlType.Struct;
                    }
                    else if (expression.Value == "self")
                    {
                        // Outside functions, self is a struct bound to the self scope's context.
                        constantType = new GmlType(eGmlType.Struct, SelfContext.Context.Name, SelfContext.Context);
                    }
                    else
                    {
                        constantType = new GmlType(eGmlType.Id, "Instance", SelfContext.Context);
                    }
                }
                else if (expression.Value == "other")
                {
                    // other is an instance bound to the scope beneath self. That binding is null
                    // when only one scope is stacked.
                    constantType = new GmlType(eGmlType.Id, "Instance", OtherContext?.Context);
                }
                else if (expression.Value == "global")
                {
                    constantType = new GmlType(eGmlType.Struct, Context.Project.Global);
                }
                else
                {
                    constantType = constant.ToRuntimeType();
                }

                variableStack.Push(new GmlVariable(constant.Name, constantType, SelfContext.Context));
                return 0;
            }

            if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out _))
            {
                // Built-in functions are typed by name only, which is the case that
                // Visit(CallExpression) checks against the language spec.
                var function = new GmlType(eGmlType.Function, expression.Value);
                variableStack.Push(new GmlVariable(expression.Token, function, SelfContext.Context));
                return 0;
            }

            if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var func))
            {
                var function = new GmlType(eGmlType.Function, func);
                variableStack.Push(new GmlVariable(expression.Token, function, SelfContext.Context));
                return 0;
            }

            // (3) Macro lookup
            if (Context.Project.Macros.TryGetValue(expression.Value, out var macro))
            {
                // Macros are matched even after a dot, because this check is not gated on
                // IsDereferencing.
                variableStack.Push(new GmlVariable(expression.Token, macro.Context!));
                // Required to hold declarations reliably in some dependency
                SelfContext!.AddDependency(macro.Context);
                return 0;
            }

            // (4) Static lookup
            if (!IsDereferencing && LanguageSpec.Spec.TryGetEnumeration(expression.Value, out var enumeration))
            {
                // The enumeration's generated type supplies both the type and the context of the
                // pushed variable.
                var genTypedEnumeration = enumeration.ToGmlType(Context);
                variableStack.Push(new GmlVariable(expression.Token, genTypedEnumeration, genTypedEnumeration.Context));
                return 0;
            }

            if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var gmEnum))
            {
                var enumAsset = new GmlType(eGmlType.Struct, gmEnum);
                variableStack.Push(new GmlVariable(expression.Token, enumAsset, gmEnum));
                return 0;
            }

            // (5) Parsed code lookup
            if (!IsDereferencing && Context.Meta.LocalVariables.TryGetValue(expression.Value, out var ctxLocal))
            {
                variableStack.Push(ctxLocal);
                return 0;
            }

            // Self's instance variables are checked even while dereferencing. This is how `obj.hp`
            // finds hp after the dot pushed obj's context.
            if (SelfContext.Context.Meta.InstanceVariables.TryGetValue(expression.Value, out var meaVar))
            {
                variableStack.Push(meaVar);
                return 0;
            }

            // After a dot, statics are matched only when self is an object, struct or function.
            if ((!IsDereferencing || SelfContext.Context.Type is ContextType.Object or ContextType.Struct or ContextType.Function) &&
                SelfContext.Context.Meta.StaticVariables.TryGetValue(expression.Value, out var staticVar))
            {
                variableStack.Push(staticVar);
                return 0;
            }

            // Find other static lookup
            if ((!IsDereferencing || CallingContext?.Type is ContextType.Object or ContextType.Struct or ContextType.Function) &&
                CallingContext != null &&
                CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out var staticOtherVar))
            {
                variableStack.Push(staticOtherVar);
                return 0;
            }

            // Check for callee context lookups
            if (CallingContext != null && CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out var meabVar))
            {
                variableStack.Push(meabVar);
                return 0;
            }

            if (!IsDereferencing &&
                Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out var globalVar))
            {
                variableStack.Push(globalVar);
                return 0;
            }

            if (!IsDereferencing && global::Feather.Logic.ProjectAssetCache.TryGetValue(expression.Value, out var asset))
            {
                GmlType assetAsType;
                // A room instance asset is typed as an instance of its object, and the object
                // becomes a dependency. The object lookup's result is not checked, and
                // AddDependency ignores a null context.
                if (asset.GetType() == typeof(GMRInstance))
                {
                    Context.Project.Contexts.TryGetObject(((GMRInstance)asset).objectId!, out var inst);
                    assetAsType = new GmlType(eGmlType.Id, "Instance", inst);
                    LocalContext.AddDependency(inst);
                }
                else
                {
                    // Assets without a context push nothing, so the caller's AcceptVar gets null.
                    if (!Context.Project.Contexts.TryGetObject(asset, out var link))
                        // Probably a sprite, etc?
                        return 0;

                    if (asset.GetType() == typeof(GMObject))
                    {
                        if (Context.Project.Contexts.TryGetObject(asset, out link))
                        {
                            // An object asset links to the object's create event when it has one,
                            // and otherwise to the object.
                            if (Context.Project.Contexts.TryGetEvent(link.Container!, ObjectEvent.CreateStage, null, out var bottomPrecedence))
                            {
                                LocalContext.AddDependency(bottomPrecedence);
                            }
                            else
                            {
                                LocalContext.AddDependency(link);
                            }
                        }
                    }
                    else
                    {
                        LocalContext.AddDependency(link);
                    }

                    assetAsType = new GmlType(eGmlType.Asset, asset.resourceType, link);
                }


                variableStack.Push(new GmlVariable(asset.name, assetAsType, Context));
                return 0;
            }

            // Default to top level as we don't totally have all the prior information (yet?)
            variableStack.Push(new GmlVariable(expression.Token, Context));
            return 0;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            // The outer assignment name is saved and cleared, so function values inside the
            // literal are not registered under that name. It is restored after the loop.
            var oldVar = currentVarDeclIdent; currentVarDeclIdent = null;
            for (var i = 0; i < expression.Definitions.Count; i++)
            {
                var def = expression.Definitions[i];
                // Entries missing a key or a value are skipped.
                if (def.Key == null || def.Value == null)
                    continue;

                var varCTXPair = AcceptVar(def.Value);
                LocalContext.AddDependency(varCTXPair, false);
            }
            currentVarDeclIdent = oldVar;

            return 0;
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            for (var i = 0; i < expression.Expressions.Count; i++)
            {
                var expr = expression.Expressions[i];
                var varCTXPair = AcceptVar(expr);
                LocalContext.AddDependency(varCTXPair, false);
            }

            return 0;
        }

        public override int Visit(NewExpression expression)
        {
            var oldVar = currentVarDeclIdent; currentVarDeclIdent = null;
            // Raising newStack makes the callee call push a struct-typed result.
            newStack++;
            var depth = variableStack.Count;
            expression.FunctionExpression.Accept(this);
            newStack--;
            currentVarDeclIdent = oldVar;

            // The result is peeked, not popped, so it stays on the stack for the enclosing
            // AcceptVar. The depth check avoids reading a value pushed by an outer expression.
            var variable = variableStack.Count > depth ? variableStack.Peek() : null;
            if (variable != null &&
                variable.Type.Type == eGmlType.Struct &&
                variable.Type.Context != null)
            {
                // Only struct results with a context create an edge. Made-up anonymous struct
                // contexts are not registered, so AddDependency ignores them.
                LocalContext.AddDependency(variable.Type.Context);
            }
            return 0;
        }

        /// <summary> Ensures an expression resolves to a variable, if any </summary>
        /// <param name="expr"> The expression to accept </param>
        /// <returns> A variable, if any </returns>
        [DebuggerStepThrough]
        private GmlVariable? AcceptVar(Expression? expr)
        {
            if (expr == null) return null;
            var depth = variableStack.Count;
            expr.Accept(this);
            if (variableStack.Count > 0 && variableStack.Count != depth)
                return variableStack.Pop();
            return null;
        }
    }

    /// <summary>
    /// A node of the graph. Dependencies are the nodes this one depends on, and References are the
    /// nodes depending on it. Each list has a hash set for fast membership. Per-variable traces
    /// record which contexts wrote and read the variables this node owns.
    /// </summary>
    [DebuggerDisplay("[Dep] {Context}")]
    public sealed class Dependency
    {
        /// <summary> Used for blanket visited/unvisited checks </summary>
        public bool Visited;

        /// <summary>
        /// New nodes start dirty, so their first reparse walks them.
        /// </summary>
        public bool IsDirty { get; set; }
        public ResourceContext Context { get; }
        public List<Dependency> Dependencies { get; }
        public List<Dependency> References { get; }

        public HashSet<Dependency> DependenciesHash { get; }
        public HashSet<Dependency> ReferencesHash { get; }

        /// <summary>
        /// Keyed by variables whose context is this node. Readers and writers from other contexts
        /// add their entries here.
        /// </summary>
        private readonly Dictionary<GmlVariable, VariableTrace> variables;
        private readonly DependencyWalker walker;

        public Dependency(ResourceContext context, DependencyWalker walker)
        {
            Context = context;
            IsDirty = true;
            Visited = false;

            Dependencies = new List<Dependency>();
            References = new List<Dependency>();
            DependenciesHash = new HashSet<Dependency>();
            ReferencesHash = new HashSet<Dependency>();

            variables = new Dictionary<GmlVariable, VariableTrace>();

            this.walker = walker;
        }

        /// <summary>
        /// Only the flag changes. Edges and variable traces remain and are extended by the next
        /// walk.
        /// </summary>
        public void Reset()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Ignores null, unregistered contexts, self and duplicates. Equality is by context, so two
        /// nodes for the same context count as self. If the other node already depends on this one,
        /// a function node loses that reverse edge and this edge is added. Otherwise this edge is
        /// dropped, so the first edge between two other contexts wins. The matching reference is
        /// added on the other side.
        /// </summary>
        public void AddDependency(ResourceContext context)
        {
            if (context == null) return;
            if (!walker.dependencies.TryGetValue(context, out var dependency)) return;
            if (DependenciesHash.Contains(dependency) || dependency == this) return;
            if (dependency.DependenciesHash.Contains(this))
            {
                // Redundant declarations usually happen via function contexts
                // Specifically for this case, we're exploiting the fact that constructors have their body compiled
                // within the global context.
                if (dependency.Context.Type == ContextType.Function)
                {
                    dependency.Dependencies.Remove(this);
                    dependency.DependenciesHash.Remove(this);
                }
                else
                {
                    return;
                }
            }

            Dependencies.Add(dependency);
            DependenciesHash.Add(dependency);

            // The reference may already exist from an earlier edge in the other direction, so it
            // is not added twice.
            if (dependency.ReferencesHash.Contains(this)) return;
            dependency.References.Add(this);
            dependency.ReferencesHash.Add(this);
        }

        public void AddDependency(GmlVariable? variable, bool isAssignment)
        {
            AddDependency(variable, this, isAssignment);
        }

        /// <summary>
        /// Traces a variable across contexts. Variables of the current context are skipped. A write
        /// makes every earlier reader depend on the writer. A read makes the reader depend on every
        /// earlier writer. Example: hp belongs to object O, event A writes it and event B reads it.
        /// Whichever is visited first, both depend on O and B depends on A.
        /// </summary>
        public void AddDependency(GmlVariable? variable, Dependency current, bool isAssignment)
        {
            if (variable == null) return;
            if (variable.Context == current.Context) return;
            AddDependency(variable.Context);

            // The trace lives on the variable's owning node, not on the context doing the access.
            if (!walker.dependencies.TryGetValue(variable.Context, out var varContext)) return;
            if (!varContext.variables.TryGetValue(variable, out var trace))
            {
                trace = new VariableTrace();
                varContext.variables.Add(variable, trace);
            }

            // If the variable is already dependent, it means conditional usage
            if (isAssignment)
            {
                // A deletion statement, if we reach it, is a variable -> null assignment, and should only be marked as a dependency
                // because we are dependent on it. Anyone who is dependent on us MUST ALSO BE DEPENDENT ON THE VARIABLE (we're not an assignment operator??)
                foreach (var mrDependency in trace.References)
                {
                    mrDependency.AddDependency(current.Context);
                }

                if (!trace.Dependencies.Contains(current))
                    trace.Dependencies.Add(current);
            }
            else
            {
                // The reader takes an edge to every context that has written the variable so far.
                foreach (var colonel in trace.Dependencies)
                {
                    current.AddDependency(colonel.Context);
                }

                if (!trace.References.Contains(current))
                    trace.References.Add(current);
            }
        }

        /// <summary>
        /// Only the forward side is removed. The other node's References list is left as it is.
        /// </summary>
        public void RemoveDependency(Dependency? dependency)
        {
            if (dependency == null) return;
            if (dependency == this) return;

            Dependencies.Remove(dependency);
            DependenciesHash.Remove(dependency);
        }

        /// <summary>
        /// Two nodes are equal when their contexts are equal. The hash sets, the map and the
        /// overloaded operators all rely on this.
        /// </summary>
        private bool Equals(Dependency other)
        {
            return Equals(Context, other.Context);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is Dependency other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Context != null ? Context.GetHashCode() : 0;
        }

        /// <summary>
        /// Goes through the virtual Equals, so `==` compares contexts, not references, and handles
        /// nulls.
        /// </summary>
        public static bool operator ==(Dependency? left, Dependency? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Dependency? left, Dependency? right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Per-variable record: Dependencies are the contexts that wrote it, and References are the
        /// contexts that read it. Each list is checked with Contains before adding, so a context
        /// appears at most once.
        /// </summary>
        public sealed class VariableTrace
        {
            public List<Dependency> Dependencies { get; }
            public List<Dependency> References { get; }

            public VariableTrace()
            {
                Dependencies = new List<Dependency>();
                References = new List<Dependency>();
            }
        }
    }
}
