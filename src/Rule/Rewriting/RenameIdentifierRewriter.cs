using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using ProjectAssetCache = global::Feather.Logic.ProjectAssetCache;

namespace DalroMex.Feather.Rule.Rewriting;

/// <summary>
/// Renames a variable if it matches the specified old variable.
/// </summary>
public sealed class RenameIdentifierRewriter(GmlVariable oldVariable, string newIdent, 
    Dictionary<string, ResourceBase>? renamedAssets = null) : RewriteVisitor
{
    private int assignmentStack;
    private int conditionalStack;
    private int derefStack;
    private int newStack;
    private string? currentVarDeclIdent;
    private readonly Stack<ResourceContext> contextStack = new(8);
    private readonly Stack<GmlVariable> variableStack = new(4);
    private readonly GmlVariable old = oldVariable ?? throw new ArgumentNullException(nameof(oldVariable));
    private readonly string newIdent = newIdent ?? throw new ArgumentNullException(nameof(newIdent));

    public ResourceContext Context => CurrentContext;

    public ResourceContext LocalContext { get; private set; }

    public ResourceContext SelfContext => contextStack.Peek();

    public ResourceContext? OtherContext => contextStack.Skip(1).FirstOrDefault();

    public ResourceContext? CallingContext { get; private set; }

    public Dictionary<string, GmlVariable> LocalVariables => LocalContext.Meta.LocalVariables;

    public Dictionary<string, GmlVariable> InstanceVariables => SelfContext.Meta.InstanceVariables;

    public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;

    public Dictionary<string, ResourceBase> RenamedAssets { get; } = renamedAssets ?? [];

    private bool IsAssignment => assignmentStack > 0;

    private bool IsConditional => conditionalStack > 0;

    private bool IsDereferencing => derefStack > 0;

    private bool InNewExpression => newStack > 0;

    public override Expression Visit(ScriptExpression expression)
    {
        // The stack is rebuilt from scratch per script, and exactly one context is pushed below
        // before the body is visited, so SelfContext never sees an empty stack during traversal.
        contextStack.Clear();

        var container = Context.Container as GMEvent;
        if (container is not null && container.eventType == (int)EventStandardTypes.EventCollision)
        {
            // Get the parent object of this instance.
            // Parent might be null because the event is not necessarily
            // a child of a GMRInstance, so just fall back to the regular
            // context.
            if (container.collisionObjectId is { } objId 
                && Context.Project.Contexts.TryGetObject(objId, out var objContext))
            {
                // A collision event may push its colliding object first; the owning context pushed
                // next then sits on top as self, leaving the colliding object one below as
                // OtherContext.
                contextStack.Push(objContext);
            }
        }

        var instance = Context.Container as GMRInstance;
        if (instance?.ObjectResource is not null)
        {
            if (Context.Project.Contexts.TryGetObject(instance.ObjectResource, out var objResourceContext))
            {
                contextStack.Push(objResourceContext);
            }
            else
            {
                contextStack.Push(Context);
            }
        }
        else if (container is not null 
            && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objContext1))
        {
            contextStack.Push(objContext1);
        }
        else if (Context.Type == ContextType.Script)
        {
            // Scripts run with the global context as self, so instance-variable lookups inside a
            // script resolve against globals.
            contextStack.Push(Context.Project.Global);
        }
        else
        {
            contextStack.Push(Context);
        }

        LocalContext = Context;

        if (old.Type == GmlType.ScriptAsset
            && ProjectAssetCache.TryGetValue(old.Identifier, out var script))
        {
            // Script assets are renamed on the cached resource itself, not only in the tree, so
            // later lookups by the new name find it.
            script.name = newIdent;
            DidModifyAst = true;
        }
            
        for (var i = 0; i < expression.Expressions.Count; i++)
        {
            expression.Expressions[i].Accept(this);
        }

        // Pops only the owning context pushed above; a collision object pushed earlier stays until
        // the next Clear.
        contextStack.Pop();

        return expression;
    }

    public override Expression Visit(FunctionExpression expression)
    {
        // For functions, we need to push the context stack before
        // we push the function itself.
        // We don't push the global context and the local context becomes 
        // the global context.
        string? fullName;
        // Nested functions are registered under a qualified key of the form parent$$name, so the
        // key is rebuilt here; for example a function assigned to "f" inside function context
        // "outer" is looked up as "outer$$f".
        if (SelfContext.Type == ContextType.Function)
        {
            fullName = SelfContext.Name + "$$";
            // When the function is the value of a var or assignment, the key uses the variable
            // name instead of the function's own name.
            fullName += currentVarDeclIdent ?? expression.FunctionName;
        }
        else if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objectContext))
        {
            var @event = EventNames
                .GetShortName((GMEvent)Context.Container, out _, out _);

            // Functions defined in an event are keyed by object name plus the event's short name,
            // such as "obj_player_Create$$f" for an event whose short name is Create.
            fullName = $"{objectContext.Name}_{@event}$$";
            fullName += currentVarDeclIdent ?? expression.FunctionName;
        }
        else
        {
            fullName = currentVarDeclIdent ?? expression.FunctionName;
        }

        // Now try to get the actual function from the context map.
        if (!Context.Project.Contexts.TryGetFunction(fullName, out var funcContext))
        {
            // An unregistered function has no known scope, so its body is left unvisited and
            // nothing inside it is renamed.
            return expression;
        }

        // Go up to the parent function of the named function.
        // If a named function is not used like so:
        //   var func = function () {}
        // Then the function is hoisted to the script/event/etc context
        // it was defined in, but there's no associated variable.
        var hoistedContext = funcContext;
        // Guards the upward walk against a parent chain that loops back on itself.
        var visited = new HashSet<ResourceContext>();
        while (hoistedContext is not null)
        {
            var parentContext = hoistedContext.ParentContext;
            // The walk stops at the first context that owns instance variables for the function
            // body: an object, a constructor, a function declared directly in a script, or the
            // root.
            if (hoistedContext.Type == ContextType.Object
                || (hoistedContext.Type == ContextType.Function && hoistedContext.Meta.IsConstructor)
                || (hoistedContext.Type == ContextType.Function && parentContext?.Type == ContextType.Script)
                || parentContext is null
                || (hoistedContext.Type == ContextType.Function && parentContext.Type == ContextType.Script)
                || visited.Contains(hoistedContext))
            {
                break;
            }

            if (hoistedContext.Type == ContextType.Event 
                && Context.Project.Contexts.TryGetObjectFromEvent(hoistedContext, out var obj))
            {
                // An event is replaced by its owning object, because self inside the event refers
                // to the object instance.
                hoistedContext = obj;
            }
            else
            {
                visited.Add(hoistedContext);
                hoistedContext = parentContext;
            }
        }

        // For functions, we rename the identifier only if the
        // function was defined within the local context.
        // This prevents renaming a function's name to a new name
        // that might conflict with an existing variable.
        if (expression.FunctionName == old.Identifier 
            && (LocalContext == old.Context 
                || (old.Type.Type == eGmlType.Function && old.Type.Context == funcContext)))
        {
            expression.Identifier.Value = newIdent;
            DidModifyAst = true;
        }

        // Calling and local contexts are saved and restored around the body so visiting sibling
        // code after the function sees the enclosing scope again.
        var oldCallingContext = CallingContext;
        var oldLocalContext = LocalContext;
        CallingContext = funcContext.CallingContext;
        LocalContext = funcContext;
        // Parameters are locals of the function, renamed where they are declared as var names are.
        foreach (var param in expression.Parameters)
        {
            if (LocalContext == old.Context && param.Name == old.Identifier)
            {
                param.Name = newIdent;
                DidModifyAst = true;
            }
            AcceptVar(param.Initializer);
        }
        // The hoisted context becomes self for the body, so bare names in the body resolve against
        // the object, constructor or script that owns it.
        contextStack.Push(hoistedContext);
        expression.Body?.Accept(this);
        expression.Base?.Accept(this);
        contextStack.Pop();
        LocalContext = oldLocalContext;
        CallingContext = oldCallingContext;

        return expression;
    }

    public override Expression Visit(DeleteExpression expression)
    {
        conditionalStack++;
        AcceptVar(expression.Expression);
        conditionalStack--;
        return expression;
    }

    public override Expression Visit(TryCatchFinallyExpression expression)
    {
        AcceptVar(expression.Try);
        if (expression.Catch is not null)
        {
            AcceptVar(expression.Catch);
        }
        AcceptVar(expression.Finally);
        return expression;
    }

    public override Expression Visit(ThrowExpression expression)
    {
        conditionalStack++;
        AcceptVar(expression.Expression);
        conditionalStack--;
        return expression;
    }

    public override Expression Visit(DoUntilExpression expression)
    {
        AcceptVar(expression.Body);
        AcceptVar(expression.Conditional);
        return expression;
    }

    public override Expression Visit(ForExpression expression)
    {
        AcceptVar(expression.Initializer);
        AcceptVar(expression.Conditional);
        AcceptVar(expression.Body);
        AcceptVar(expression.Statement);
        return expression;
    }

    public override Expression Visit(IfExpression expression)
    {
        AcceptVar(expression.Conditional);

        // Expressions that are statements should always have
        // a body.
        AcceptVar(expression.Then);
        AcceptVar(expression.Else);
        return expression;
    }

    public override Expression Visit(RepeatExpression expression)
    {
        AcceptVar(expression.Conditional);
        AcceptVar(expression.Body);
        return expression;
    }

    public override Expression Visit(ReturnExpression expression)
    {
        if (expression.Body is not null)
        {
            AcceptVar(expression.Body);
        }
        return expression;
    }

    public override Expression Visit(SwitchExpression expression)
    {
        AcceptVar(expression.Conditional);

        for (var i = 0; i < expression.Branches.Count; i++)
        {
            var branch = expression.Branches[i];

            for (var j = 0; j < branch.Conditionals.Count; j++)
            {
                var conditional = branch.Conditionals[j];

                // The parser ensures that there's only one 
                // default branch and it once again prevents
                // any literal expressions.
                // So we can ignore it in this scenario.
                if (conditional.CaseToken.Type == TokenType.Default)
                {
                    continue;
                }

                // Switch case expressions can never be void.
                AcceptVar(conditional.Expression);
            }

            AcceptVar(branch.Body);
        }

        return expression;
    }

    public override Expression Visit(VarExpression expression)
    {
        // The declared name is kept only while its own initializer is visited, so a function
        // initializer can build its qualified key; it is reset after each declaration.
        var oldVarDeclIdent = currentVarDeclIdent;

        for (var i = 0; i < expression.Declarations.Count; i++)
        {
            var decl = expression.Declarations[i];
            if (decl.Name is null)
            {
                continue;
            }

            var declName = decl.Name;
            // Only rename the identifier if it is within the local context.
            if (LocalContext == old.Context && decl.Name == old.Identifier)
            {
                decl.Name = newIdent;
                DidModifyAst = true;
            }
            
            if (decl.Initializer is not null)
            {
                if (decl.Initializer is FunctionExpression)
                {
                    currentVarDeclIdent = declName;
                }

                decl.Initializer.Accept(this);                
            }

            currentVarDeclIdent = oldVarDeclIdent;
        }

        return expression;
    }

    public override Expression Visit(WhileExpression expression)
    {
        AcceptVar(expression.Conditional);
        AcceptVar(expression.Body);
        return expression;
    }

    public override Expression Visit(WithExpression expression)
    {
        var target = AcceptVar(expression.Capture);
        // A with block changes self only when the captured value has a known context; otherwise
        // the body keeps the current self.
        var hasTarget = target?.Type.Context is not null;

        if (hasTarget)
        {
            contextStack.Push(target!.Type.Context!);
        }
        AcceptVar(expression.Body);

        if (hasTarget)
        {
            contextStack.Pop();
        }
        return expression;
    }

    public override Expression Visit(TernaryExpression expression)
    {
        AcceptVar(expression.Conditional);
        AcceptVar(expression.Then);
        AcceptVar(expression.Else);
        return expression;
    }

    public override Expression Visit(BlockExpression expression)
    {
        for (var i = 0; i < expression.Expressions.Count; i++)
        {
            AcceptVar(expression.Expressions[i]);
        }
        return expression;
    }

    public override Expression Visit(BinaryOperatorExpression expression)
    {
        var expr = expression;
        var op = expression.Operator;

        switch (op)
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
                // Updating of the function variable name can only happen with regular
                // variable assignment.
                var oldVarDeclIdent = currentVarDeclIdent;
                var assignedId = expression.Left as IdentifierExpression;
                // Only plain and nullish assignment name a function value; compound operators such
                // as += never bind a function to the variable.
                if (expression.Operator is TokenType.Assign or TokenType.NullishCoalesceAssign && assignedId is not null)
                {
                    currentVarDeclIdent = assignedId.Value;
                }

                assignmentStack++;
                AcceptVar(expr.Left);
                conditionalStack++;
                AcceptVar(expr.Right);
                conditionalStack--;
                assignmentStack--;

                currentVarDeclIdent = oldVarDeclIdent;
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
                AcceptVar(expr.Left);
                conditionalStack++;
                AcceptVar(expr.Right);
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
                AcceptVar(expr.Left); 
                conditionalStack++;
                AcceptVar(expr.Right);
                conditionalStack--;
                break;
            }

            case TokenType.Dot:
            {
                // We request the variable here because the AST
                // may contain dot operators that are setting the value
                // of a property from the variable, and we need the variable
                // type to resolve the value of the property.
                var leftVar = AcceptVar(expr.Left);
                var rightId = expr.Right as IdentifierExpression;

                GmlVariable? rightVar;
                // When the left side has a known context or the right is not a plain name, the
                // right side is resolved with the left's context as self and with dereferencing
                // set, which skips local, global and asset lookups.
                if (leftVar?.Type.Context is not null || rightId is null)
                {
                    derefStack++;

                    // For the right side of a dot, we point it to the context of the left side.
                    if (leftVar?.Type.Context is not null)
                    {
                        contextStack.Push(leftVar.Type.Context);
                    }
                    else
                    {
                        contextStack.Push(SelfContext);
                    }

                    rightVar = AcceptVar(expr.Right);
                    contextStack.Pop();
                    derefStack--;
                }
                else
                {
                    // In the case of a dot operator on a runtime type in GameMaker, we don't actually want to 
                    // use identifiers as actual variables.
                    // The dot operator on runtime types (such as GMLDate) to get properties initializes a new
                    // identifier, which is simply a string. The rightVar element is the variable that is being
                    // accessed on the struct, but we don't want to take it and use it for our purposes, because
                    // it's not actually the identifier, just a reference to the data for the variable that already
                    // exists in the project.
                    // As a special case of a runtime type, we don't try to rename these identifiers here either
                    // because they never appear as root level items.
                    rightVar = new GmlVariable(rightId.Value, eGmlType.Any, SelfContext);
                }

                if (leftVar is not null && rightVar is not null)
                {
                    // Pushed only when both sides resolved, so a dot whose left side produced
                    // nothing leaves the stack unchanged and its result reads as null.
                    variableStack.Push(rightVar);
                }
                break;
            }
        }

        return expression;
    }

    public override Expression Visit(CallExpression expression)
    {
        ResourceContext? funcContext = null;
        conditionalStack++;
        // Resolving the callee pushes its variable; a callee that resolves to nothing ends the
        // visit early with no return value pushed.
        var funcVar = AcceptVar(expression.FunctionExpression);
        conditionalStack--;

        if (funcVar is null)
        {
            return expression;
        }

        var funcName = funcVar?.Identifier ?? "<unknown>";
        GmlType returnType;
        var funcType = funcVar!.Type;
        if ((funcType == eGmlType.Function || funcType == GmlType.ScriptAsset) && funcType.Context is not null)
        {
            // Our own function that is defined in the context map
            funcContext = funcType.Context;
            returnType = funcContext.Meta.ReturnType;
            funcName = funcType.Context.Name;
            // A call is renamed only when it targets the very function context being renamed, not
            // just a function of the same name.
            if (funcName == old.Identifier && funcType.Context == old.Context)
            {
                expression.Function = newIdent;
                DidModifyAst = true;
            }
        }
        else if (funcType.Type == eGmlType.Function && funcType.Specifier is not null)
        {
            // Built-in GML function
            returnType = LanguageSpec.Spec.TryGetFunction(funcType.Specifier, out var spec) 
                ? spec.GetReturnRuntimeType() 
                : eGmlType.Undefined;

            // We can have a special resolution for some specific functions

            if (Context.Type == ContextType.Event && Context.Container is GMEvent { eventType: (int)EventStandardTypes.EventCreate } createEvent)
            {
                GMEvent? ev = null;
                var obj = createEvent.parent as GMObject;
                if (funcType.Specifier == "event_inherited")
                {
                    // The create-event lookups assume the event's parent is an object.
                    ev = obj!.FindInheritedEvent(createEvent, out _);
                }
                else if (funcType.Specifier == "event_perform" && expression.Arguments.Count >= 2)
                {
                    ev = ObjectUtility.EventFromExpressions(expression.Arguments[0], expression.Arguments[1]);
                }
                else if (funcType.Specifier == "event_user" && expression.Arguments.Count >= 1)
                {
                    var num = (expression.Arguments[0] as NumberExpression)?.Value;
                    if (num is not null)
                    {
                        // User events are stored as other-type events offset by 10, so
                        // event_user(2) looks up subtype 12.
                        ev = obj!.FindEvent((int)EventStandardTypes.EventOther, (int)num.Value + 10);
                        // When this object has no such user event, the inherited create event is
                        // used instead.
                        ev ??= obj!.FindInheritedEvent(createEvent, out _);
                    }
                }

                if (ev is not null 
                    && Context.Project.Contexts[ev] is { } resContext)
                {
                    Context.Project.Contexts.TryGetObjectFromEvent(resContext, out funcContext!);
                }
            }
        }
        else
        {
            // Unknown/degraded function type from edge cases elsewhere in the compiler,
            // just be a bit less strict but not too strict.
            returnType = eGmlType.Undefined;
        }

        // Creating a new struct instance from a constructor.
        var inNewExpression = InNewExpression;
        if (inNewExpression)
        {
            if (funcContext is not null)
            {
                returnType = new GmlType(eGmlType.Struct, funcName, funcContext);
            }
            else
            {
                // This is an anonymous struct, so define the port on the 
                // type directly.
                var ctx = new ResourceContext(
                    ContextType.Struct, Context, Context.Container, Context.Project, 
                    $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
                
                returnType = new GmlType(eGmlType.Struct, funcName, ctx);
            }
        }

        conditionalStack++;
        if (inNewExpression)
        {
            // The new-expression counter is lowered while arguments are visited, so a call used as
            // an argument is not treated as the constructor call itself; it is raised again
            // afterwards.
            newStack--;
        }
        for (var i = 0; i < expression.Arguments.Count; i++)
        {
            var expr = expression.Arguments[i];
            AcceptVar(expr);
        }
        if (inNewExpression)
        {
            newStack++;
        }
        conditionalStack--;

        // Push a return value, used for function calls as expressions.
        variableStack.Push(new GmlVariable("$$return_value$$", returnType, Context));

        return expression;
    }

    public override Expression Visit(AccessorExpression expression)
    {
        AcceptVar(expression.Left);
        AcceptVar(expression.IndexX);
        if (expression.IndexY is not null)
        {
            AcceptVar(expression.IndexY);
        }
        return expression;
    }

    public override Expression Visit(ArrayExpression expression)
    {
        AcceptVar(expression.Left);
        AcceptVar(expression.IndexX);
        AcceptVar(expression.IndexY);
        return expression;
    }

    public override Expression Visit(PostfixOperatorExpression expression)
    {
        AcceptVar(expression.Left);
        return expression;
    }

    public override Expression Visit(PrefixOperatorExpression expression)
    {
        AcceptVar(expression.Right);
        return expression;
    }

    public override Expression Visit(IdentifierExpression expression)
    {
        var variable = ResolveIdentifierVariable(expression);
        if (variable.Identifier == old.Identifier
            && (variable.Context == old.Context
                || (old.Type.Type == eGmlType.Function && old.Type.Context == variable.Type?.Context)))
        {
            expression.Value = newIdent;
            DidModifyAst = true;
        }

        variableStack.Push(variable);
        return expression;
    }

    private GmlVariable ResolveIdentifierVariable(IdentifierExpression expression)
    {
        // Built-in variables are checked first, so a project name that shadows one visible in this
        // scope is treated as the built-in and never renamed.
        if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, SelfContext)
            && LanguageSpec.Spec.TryGetVariable(expression.Value, out var specVar))
        {
            if (LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
            {
                // Argument literals are registered as parameters of the current context and
                // resolve to that parameter's local variable.
                var param = Context.Meta.AddParameter(expression.Token, null);
                if (param is not null)
                {
                    return param.Local;
                }
            }

            // Need to override the type for the "id" constant
            // to map correctly in deeper analyzers.
            // (self, other, etc. are resolved within the runtime).
            GmlType type;
            // id gets an instance type bound to the object, or to the calling object inside a
            // function, so later member access can resolve against it.
            if (expression.Value == "id" && SelfContext.Type == ContextType.Object)
            {
                type = new GmlType(eGmlType.Id, "Instance", SelfContext);
            }
            else if (expression.Value == "id" 
                && CallingContext?.Type == ContextType.Object)
            {
                type = new GmlType(eGmlType.Id, "Instance", CallingContext!);
            }
            else
            {
                type = specVar.ToRuntimeType();
            }

            return new GmlVariable(specVar.Name, type, SelfContext);
        }

        GmlVariable gmlVar;
        // Constants, functions, enums, locals, globals and assets are only looked up for bare
        // names, never on the right of a dot.
        if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out var specConst))
        {
            GmlType type;
            if (expression.Value == "self")
            {
                if (SelfContext.Type == ContextType.Function)
                {
                    // Struct constructors don't have separate outer self contexts
                    // so we can mimic that here without any special logic.
                    var context = SelfContext.Meta.IsConstructor ? SelfContext : SelfContext.ParentContext!;
                    if (context.Meta.IsConstructor)
                    {
                        type = new GmlType(eGmlType.Struct, context.Name, context);
                    }
                    else if (context.Type == ContextType.Event)
                    {
                        // Reference to self inside of an event does not 
                        // refer to the event context - it instead refers 
                        // to the object the event is for.
                        type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                    }
                    else
                    {
                        // Unable to resolve a typed context (e.g. function is being called from an object)
                        type = eGmlType.Struct;
                    }
                }
                else if (SelfContext.Type == ContextType.Struct)
                {
                    type = new GmlType(eGmlType.Struct, SelfContext.Name, SelfContext);
                }
                else
                {
                    type = new GmlType(eGmlType.Id, "Instance", SelfContext);
                }   
            }
            else if (expression.Value == "other")
            {
                type = new GmlType(eGmlType.Id, "Instance", OtherContext!);
            }
            else if (expression.Value == "global")
            {
                type = new GmlType(eGmlType.Struct, Context.Project.Global);
            }
            else
            {
                type = specConst.ToRuntimeType();
            }

            return new GmlVariable(specConst.Name, type, SelfContext);
        }

        if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out _))
        {
            var type = new GmlType(eGmlType.Function, expression.Value);
            return new GmlVariable(expression.Value, type, SelfContext);
        }
            
        if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var funcContext))
        {
            var type = new GmlType(eGmlType.Function, funcContext);
            return new GmlVariable(expression.Value, type, SelfContext);
        }

        if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var enumContext))
        {
            var type = new GmlType(eGmlType.Struct, enumContext);
            return new GmlVariable(expression.Value, type, enumContext);
        }

        // Lookup order sets precedence: locals shadow instance variables, which shadow statics,
        // calling-context variables, globals and assets.
        if (!IsDereferencing && LocalVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        if (InstanceVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        // From within the global context we wouldn't be able to access static variables
        // because they are defined within the constructor, not the global context.
        // Static variables defined as a local variable in an event context should be
        // resolved as the local variable before we get here.
        if ((!IsDereferencing || SelfContext?.Type is ContextType.Object or ContextType.Struct or ContextType.Event)
            && StaticVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        // Static variable in a constructor chain.
        if ((!IsDereferencing || CallingContext?.Type is ContextType.Object or ContextType.Struct or ContextType.Event)
            && CallingContext is not null
            && CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        // From within a script you can call a constructor defined elsewhere and
        // it will still be able to access the local scope variables of the script
        // where the constructor is being called from.
        if (CallingContext is not null && CallingContext!.Meta.InstanceVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out gmlVar))
        {
            return gmlVar;
        }

        if (!IsDereferencing)
        {
            // Renamed assets are searched too, so references still using a name recorded there
            // resolve to the asset.
            if (ProjectAssetCache.TryGetValue(expression.Value, out var res) || RenamedAssets.TryGetValue(expression.Value, out res))
            {
                GmlType? type = null;
                ResourceContext? resContext = null;
                if (res is GMRInstance instance)
                {
                    Context.Project.Contexts.TryGetObject(instance.objectId, out resContext);
                    type = new GmlType(eGmlType.Id, "Instance", resContext);
                }
                else if (res.GetType() != typeof(GMExtension))
                {
                    if (res.GetType() == typeof(GMObject))
                    {
                        // The object might be an inherited parent, in which case it doesn't exist in the map.
                        Context.Project.Contexts.TryGetObject(res, out resContext);
                    }
                    else
                    {
                        resContext = Context.Project.Contexts[res];
                    }
                    type = new GmlType(eGmlType.Asset, res.resourceType, resContext);
                }

                if (type is not null)
                {
                    // Asset references are given the target's own context, so any identifier
                    // naming the target asset matches the rename check regardless of scope.
                    return new GmlVariable(expression.Value, type, old.Context);
                }
            }
        }

        if (!IsDereferencing && Context.Project.ExtensionConstants.TryGetValue(expression.Value, out var extConstant))
        {
            // No constant type from this version, likey added later
            var type = eGmlType.Any;
            return new GmlVariable(extConstant.name, type, SelfContext);
        }

        // We don't have real extension function contexts at the moment, but we
        // still want to be able to rename them based on the call wherever possible.
        if (!IsDereferencing && Context.Project.ExtensionFunctions.ContainsKey(expression.Value))
        {
            var type = new GmlType(eGmlType.Function, expression.Value);
            return new GmlVariable(expression.Value, type, SelfContext);
        }

        // From our own scripts
        return new GmlVariable(expression.Value, Context);
    }

    public override Expression Visit(StructLiteralExpression expression)
    {
        // Since anonymous structs don't actually have a type
        // we assign them an arbitrary type for use with identifier renaming.
        var anonName = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";

        // Don't rename functions from within the struct literal.
        var oldVarDeclIdent = currentVarDeclIdent;
        // Cleared so functions inside a struct literal do not take the enclosing variable's name
        // as their key.
        currentVarDeclIdent = null;
        foreach (var def in expression.Definitions)
        {
            if (def.Key is null || def.Value is null)
            {
                // GC and others allow struct keys of empty strings.
                continue;
            }

            // A literal's key is renamed only when the target is that exact anonymous struct,
            // identified by its line and column name.
            if (def.Key == old.Identifier 
                && old.Context.Type == ContextType.Struct 
                && old.Context.Name == anonName)
            {
                // We are renaming a property key from within an anonymous struct
                def.Key = newIdent;
                DidModifyAst = true;
            }

            AcceptVar(def.Value);
        }
        currentVarDeclIdent = oldVarDeclIdent;

        return expression;
    }

    public override Expression Visit(ArrayLiteralExpression expression)
    {
        // Same semantic differences as a regular argument,
        // but we allow empty array elements.            
        for (var i = 0; i < expression.Expressions.Count; i++)
        {
            var arg = expression.Expressions[i];
            AcceptVar(arg);
        }
            
        return expression;
    }

    public override Expression Visit(NewExpression expression)
    {
        // Don't rename functions from within the new expression.
        var oldVarDeclIdent = currentVarDeclIdent;
        // Cleared so the constructor call's function is not keyed by the variable the new value is
        // assigned to.
        currentVarDeclIdent = null;
        newStack++;
        expression.FunctionExpression.Accept(this);
        newStack--;
        currentVarDeclIdent = oldVarDeclIdent;

        return expression;
    }

    public override Expression Visit(MacroExpression expression)
    {
        // Macro usages are renamed by name alone, with no scope check.
        if (expression.Name == old.Identifier)
        {
            // Rename their usages
            expression.Name = newIdent;
            DidModifyAst = true;
        }
        return expression;
    }

    public override Expression Visit(EnumExpression expression)
    {
        if (!Context.Project.Enums.TryGetValue(expression.Name, out var enumContext))
        {
            return expression;
        }

        // The enum itself is renamed only when the target's type points at this enum's context;
        // members are matched by the target's owning context instead.
        if (old.Identifier == expression.Name && old.Type.Type == eGmlType.Struct && old.Type.Context == enumContext)
        {
            expression.Name = newIdent;
            DidModifyAst = true;
        }

        for (var i = 0; i < expression.Declarations.Count; i++)
        {
            var decl = expression.Declarations[i];
            
            if (old.Context == enumContext && old.Identifier == decl.Identifier)
            {
                decl.Identifier = newIdent;
                DidModifyAst = true;
            }

            decl.Initializer?.Accept(this);
        }
        return expression;
    }

    [DebuggerStepThrough]
    private GmlVariable? AcceptVar(Expression? expr)
    {
        if (expr is null)
        {
            return null;
        }

        // The count is recorded before visiting so a child that pushes nothing cannot cause this
        // call to pop a variable belonging to an outer expression.
        var sizeBeforeAccept = variableStack.Count;
        expr.Accept(this);

        // Some expressions may result in undefined behaviour in the script(s),
        // which creates an edge case where we use unknown expressions.
        if (variableStack.Count <= 0 || variableStack.Count == sizeBeforeAccept)
        {
            return null;
        }
        // Every expression that yields a value pushes exactly one variable here, so the stack
        // grows by one per visited value; an unchanged count means the expression produced nothing
        // usable and null is returned without popping someone else's entry.
        return variableStack.Pop();
    }

    /// <summary>
    /// Determines if a given identifier can be renamed based on
    /// its context and the scripts in the project.
    /// </summary>
    /// <param name="ident">Identifier to check</param>
    /// <param name="localContext">Context of the variable</param>
    public static bool IsIdentifierRenameable(string ident, ResourceContext? localContext)
    {
        if (ident is null)
        {
            throw new ArgumentNullException(nameof(ident));
        }

        // Always renameable
        if (ProjectAssetCache.Exists(ident))
        {
            // Any name found in the asset cache can be renamed without checking scope.
            return true;
        }

        if (localContext is null)
        {
            return false;
        }

        var project = localContext.Project;

        // Renameable when the function declaration is a statement,
        // otherwise we're only interested in the variable that
        // the function is being assigned to.
        if (project.Contexts.TryGetFunction(ident, out var funcContext) && !funcContext.Meta.IsAnonymous)
        {
            // A named function declared outside another function is renameable anywhere; a nested
            // one only from its own parent context.
            if (funcContext.ParentContext!.Type != ContextType.Function)
            {
                return true;
            }

            return funcContext.ParentContext is not null
                   && funcContext.ParentContext == localContext;
        }

        ResourceContext context;
        if ((localContext.Container as GMRInstance)?.ObjectResource is GMObject obj)
        {
            if (project.Contexts.TryGetObject(obj, out var objContext))
            {
                context = objContext;
            }
            else
            {
                context = localContext;
            }
        }
        else if (localContext.Type == ContextType.Event 
            && localContext.Container is GMEvent 
            && project.Contexts.TryGetObjectFromEvent(localContext, out var objContext1))
        {
            context = objContext1;
        }
        else if (localContext.Type == ContextType.Script)
        {
            context = project.Global;
        }
        else
        {
            context = localContext;
        }

        // Built-in variables visible in the resolved scope are never renameable.
        if (LanguageSpec.Spec.IsVariableVisibleIn(ident, context)
            && LanguageSpec.Spec.TryGetVariable(ident, out _))
        {
            return false;
        }

        // Otherwise the name must be known as an instance, local, static, macro, global or enum
        // symbol in the project.
        return context.Meta.InstanceVariables.ContainsKey(ident)
               || localContext.Meta.LocalVariables.ContainsKey(ident)
               || localContext.Meta.StaticVariables.ContainsKey(ident)
               || project.Macros.ContainsKey(ident)
               || project.Global.Meta.LocalVariables.ContainsKey(ident)
               || project.Enums.ContainsKey(ident);
    }
}
