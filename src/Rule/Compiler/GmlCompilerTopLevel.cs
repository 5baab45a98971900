using Feather.Logic.Utility;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Compiler
{
    public sealed class GmlCompilerTopLevel : ContextualVisitor
    {
        public ResourceContext LocalContext => Context; // just renamed for my sanity
        public ResourceContext SelfContext { get; }

        public Dictionary<string, GmlVariable> LocalVariables => LocalContext.Meta.LocalVariables;
        public Dictionary<string, GmlVariable> InstanceVariables => SelfContext.Meta.InstanceVariables;
        public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;

        private string? currentVarDeclIdent;
        private int newStack = 0;
        private bool InNewExpression => newStack > 0;
        private readonly Stack<ResourceContext> functionStack = new Stack<ResourceContext>(4);
        private readonly Stack<ResourceContext> inheritanceStack = new Stack<ResourceContext>(4);

        public GmlCompilerTopLevel(ResourceContext context) : base(context)
        {
            // A function nested in a constructor uses the constructor as its self; any other
            // function is its own self.
            if (Context.Type == ContextType.Function)
            {
                if (Context.ParentContext!.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
                    SelfContext = Context.ParentContext!;
                else
                    SelfContext = Context;
            }
            else if (Context.Container is GMRInstance inst && inst.ObjectResource != null)
            {
                if (Context.Project.Contexts.TryGetObject(inst.ObjectResource, out var objContext))
                    SelfContext = objContext;
                else
                    SelfContext = Context;
            }
            else if (Context.Container is GMEvent ev && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var evCtx))
            {
                SelfContext = evCtx;
            }
            else if (Context.Type == ContextType.Script)
            {
                // Scripts run at global scope, so their self is the project's global context.
                SelfContext = Context.Project.Global;
            }
            else
            {
                SelfContext = Context;
            }
        }

        public override int Visit(ScriptExpression expression)
        {
            if (Context.Type == ContextType.Event)
            {
                if (Context.Container is GMEvent ev && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var evCtx))
                {
                    // Event type 0 clears the whole object's metadata before this event's own
                    // contributions are reset.
                    if (ev.eventType == 0)
                        evCtx.Meta.Reset();
                    evCtx.Meta.Reset(Context);
                }
            }

            Context.Meta.Reset();

            if (!string.IsNullOrEmpty(expression?.StartToken?.Whitespace))
                LocalContext.Meta.Documentation = JsDocParser.Parse(expression.StartToken.Whitespace, Context.Project);

            base.Visit(expression);
            // Documentation is applied after the walk, once parameters and variables have been
            // collected.
            Context.Meta.ApplyJsDoc();

            return 0;
        }

        public override int Visit(FunctionExpression expression)
        {
            // Only the root function of this context resets its metadata and reads parameters;
            // nested function expressions fall through to the naming logic below.
            if (Context.RootExpression == expression)
            {
                Context.Meta.Reset();
                Context.Meta.Documentation = JsDocParser.Parse(Context.Meta.Documentation?.WhitespaceSource ?? expression.StartToken.Whitespace, Context.Project);

                for (int i = 0; i < expression.Parameters.Count; i++)
                {
                    FunctionExpression.Parameter param = expression.Parameters[i];
                    JsDocType? jsDocType = Context.Meta.Documentation.Parameters.ElementAtOrDefault(i);

                    // A parameter name that is already a local is reported as a redeclaration, but
                    // it is still added.
                    if (Context.Meta.LocalVariables.ContainsKey(param.Name))
                        Context.RaiseLintMessage(param.Token, "GM1059", param.Name);

                    ContextMetadata.NamedParameter local = Context.Meta.AddParameter(param.Token);

                    if (param.Initializer != null)
                    {
                        local.Initializer = param.Initializer;

                        GmlType? initType;
                        if (param.Initializer is NumberExpression)
                            initType = eGmlType.Real;
                        else if (param.Initializer is StringExpression)
                            initType = eGmlType.String;
                        else if (param.Initializer is BooleanExpression)
                            initType = eGmlType.Bool;
                        else if (param.Initializer is ArrayExpression)
                            initType = eGmlType.Array;
                        else if (param.Initializer is FunctionExpression)
                            initType = eGmlType.Function;
                        else if (param.Initializer is IdentifierExpression { Value: "undefined" })
                        {
                            // A default of undefined marks the parameter optional without giving
                            // it a type.
                            local.IsOptional = true;
                            initType = null;
                        }
                        else
                        {
                            initType = null;
                        }

                        if (initType != null)
                        {
                            GmlType currentType = local.Type.AsSingleOrDefault(eGmlType.Any);
                            // An inferred default type replaces the type only when it is still the
                            // argument-identity placeholder.
                            if (currentType == eGmlType.ArgumentIdentity)
                                local.Local.Type = initType;

                            // The mismatch warning is raised only when the documented type list
                            // lacks the default's type and the current type is not Any.
                            if (jsDocType != null && !jsDocType.Type.IsAny(initType) && currentType != eGmlType.Any)
                                Context.RaiseLintMessage(param.Token, param.Initializer.EndToken, "GM1045", initType, jsDocType.Type);
                        }
                    }
                }

                if (expression.Base != null)
                {
                    if (Context.Project.Contexts.TryGetFunction(expression.Base.Function, out var parent))
                    {
                        // A context already on the inheritance stack means the base chain loops
                        // back to itself; it is reported instead of recursing forever.
                        if (inheritanceStack.Contains(Context))
                        {
                            // circular inheritance
                            Context.RaiseLintMessage(expression.FunctionToken, "GM1039");
                        }
                        else
                        {
                            // The parent constructor body is walked with this visitor so inherited
                            // members land in this context; the push and pop must stay paired
                            // around the walk.
                            inheritanceStack.Push(Context);

                            if (parent.RootExpression is FunctionExpression rootExp)
                                rootExp.Body.Accept(this);

                            inheritanceStack.Pop();
                        }
                    }
                }

                Context.Meta.ApplyJsDoc();
                Context.Meta.IsConstructor = expression.IsConstructor;
                Context.Meta.IsAnonymous = expression.IsAnonymous;

                return base.Visit(expression);
            }

            // Nested functions are looked up by a qualified name, e.g. a function f inside context
            // Foo becomes "Foo$$f"; in an event the prefix is the object name, an underscore and
            // the event's short name.
            string fnIdentifier;
            if (Context.Type == ContextType.Function)
            {
                fnIdentifier = Context.Name + "$$";
                fnIdentifier += currentVarDeclIdent ?? expression.FunctionName;
            }
            else if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var parentObj))
            {
                fnIdentifier = parentObj.Name + "_" + EventNames.GetShortName((GMEvent)Context.Container, out _, out _) + "$$";
                fnIdentifier += currentVarDeclIdent ?? expression.FunctionName;
            }
            else
            {
                fnIdentifier = currentVarDeclIdent ?? expression.FunctionName;
            }

            // great, so we've found a function definition. what's really important to us now is where this function will exist...
            // which is easy, because the cache stores contexts indexed by its globally-unique name!
            if (!Context.Project.Contexts.TryGetFunction(fnIdentifier, out ResourceContext? fnContext))
                return 0; // context not found. this should never fire, yet for some reason and in some cases it does....

            if (!expression.IsAnonymous)
            {
                if (Context.Type == ContextType.Function || Context.Type == ContextType.Event)
                {
                    if (!InstanceVariables.ContainsKey(expression.FunctionName))
                        InstanceVariables.Add(expression.FunctionName, new GmlVariable(expression.Identifier, new GmlType(eGmlType.Function, fnContext), Context));
                }
            }

            // use func name for resource location, but fully-qualified name for context cache
            if (currentVarDeclIdent == null)
            {
                // In GameMaker, when a function is declared via var, global, static, enum, etc,
                // the documentation comment block attached to the function is given to the variable,
                // not the function itself. e.g., in the following code, the "my docs" comment block is actually
                // recorded as being the docs for funcExpTest(), not for the .Test "variable.":
                //     
                //     /// my docs
                //     var funcExpTest = function() { };
                // 
                // therefore, it's only safe to be parsing the whitespace as doc string when it's not arising from a variable declaration...
                // but there might be a better way to handle as that's currently actually lying about where the docs should be
                fnContext.Meta.Documentation = JsDocParser.Parse(expression.Token.Whitespace, Context.Project);
            }

            // Callers pop this entry after the visit to bind the function to the variable or
            // struct key that held it.
            functionStack.Push(fnContext);
            fnContext.RootExpression = expression;

            return 0;
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // this is down here and not in the main compiler loop because
            // doing it in the main loop is incredibly slow and I do not know why
            if (expression.Operator == TokenType.Assign || expression.Operator == TokenType.NullishCoalesceAssign)
            {
                GmlVariable? variable = null;
                bool isGlobalRef = false;

                // check if we're assigning to a global variable...
                if (expression.Left is BinaryOperatorExpression { Operator: TokenType.Dot } left
                    && left.Left is IdentifierExpression { Value: "global" }
                    && left.Right is IdentifierExpression right)
                {
                    isGlobalRef = true;

                    // we can assume it's a global...
                    if (!Context.Project.Global.Meta.InstanceVariables.TryGetValue(right.Value, out variable))
                    {
                        variable = new GmlVariable(right.Token, eGmlType.Undefined, Context.Project.Global);
                        Context.Project.Global.Meta.InstanceVariables.Add(right.Value, variable);
                        Context.Meta.AddGlobal(variable.Identifier);
                    }
                }

                // Lookup order decides which scope wins for a bare name: built-ins visible here,
                // then global var declarations, then locals, instance and static variables of this
                // context.
                if (variable == null && expression.Left is IdentifierExpression lhs)
                {
                    // we have to infer the context of the variable!
                    currentVarDeclIdent = lhs.Value;

                    // try pulling a built-in variable...
                    if (DalroMex.Feather.GML.LanguageSpec.Spec.IsVariableVisibleIn(lhs.Value, SelfContext, LocalContext) && DalroMex.Feather.GML.LanguageSpec.Spec.TryGetVariable(lhs.Value, out var builtIn))
                    {
                        var builtInType = builtIn.ToRuntimeType();
                        variable = new GmlVariable(builtIn.Name, builtInType, SelfContext);
                    }

                    if (variable == null)
                        Context.Project.Global.Meta.LocalVariables.TryGetValue(lhs.Value, out variable);

                    if (variable == null)
                        LocalVariables.TryGetValue(lhs.Value, out variable);

                    if (variable == null)
                        InstanceVariables.TryGetValue(lhs.Value, out variable);

                    if (variable == null)
                        StaticVariables.TryGetValue(lhs.Value, out variable);

                    if (variable == null)
                    {
                        // still null? we can assume it's one of the following:
                        //  - if we're in a script context, then the variable is scoped to the global context.
                        //  - most other cases, the variable is scoped to the local context.

                        if (Context.Type == ContextType.Script)
                        {
                            variable = new GmlVariable(lhs.Token, eGmlType.Undefined, Context.Project.Global);
                            Context.Project.Global.Meta.InstanceVariables.Add(lhs.Value, variable);
                            Context.Meta.AddGlobal(variable.Identifier);
                            isGlobalRef = true;
                        }
                        else
                        {
                            variable = new GmlVariable(lhs.Token, eGmlType.Undefined, Context);
                            InstanceVariables.Add(lhs.Value, variable);
                        }

                        // this is a variable trick. as we utilize deep visits on scripts
                        // to infer function return types, this micro-optimization can be employed.
                        // instead of outright declaring some variable, we can do it within a 
                        // function as a "redeclaration," STILL adding it to the parent list
                        // but also tracking it in a separate list. what this does is force all syntax
                        // analysis run through the variable to act as if it were a redeclaration, thus
                        // bypassing declaration-based analyses if the variable is already known
                        // to be defined.
                        if (inheritanceStack.Count > 0)
                            Context.Meta.RedeclaredVariables[lhs.Value] = new GmlVariable(lhs.Token, variable.Type, Context);
                    }
                }

                if (variable != null && expression.Right != null)
                {
                    // monadic override check:
                    // if the parent contexts contain the same variable as the one being accessed,
                    // but the child context differs in type, capture that
                    if (expression.Left is IdentifierExpression leftIdent && variable.Context != Context)
                        Context.Meta.RedeclaredVariables[variable.Identifier] = new GmlVariable(leftIdent.Token, variable.Type, Context);

                    // Stack depth before visiting the right side, so the pop below can tell
                    // whether this assignment itself produced a function.
                    int funcPre = functionStack.Count;

                    // a little sketchy, but we're hijacking the compiler to re-use the visit functionality
                    // for AST parent tracking
                    expression.Right.Accept(this);

                    // Only a function context pushed while visiting the right-hand side is popped
                    // here; comparing against the count taken before the visit keeps an outer
                    // function's context on the stack when the right side declared no function.
                    ResourceContext? fncontext = (funcPre != functionStack.Count && functionStack.Count > 0) ? functionStack.Pop() : null;

                    if (fncontext != null)
                    {
                        variable.Type = new GmlType(eGmlType.Function, fncontext);
                        if (fncontext.DeclarationToken == null)
                            fncontext.DeclarationToken = variable.Token;

                        fncontext.Meta.Documentation = JsDocParser.Parse(expression.StartToken.Whitespace, Context.Project);
                    }

                    // A positive priority difference means the existing variable lives in a deeper
                    // context than the one assigning it as a global.
                    if (isGlobalRef && IntellisenseContext.GetContextPriority(variable.Context.Type) - IntellisenseContext.GetContextPriority(Context.Type) > 0)
                    {
                        // the variable being set as a global is actually declared in a deeper context than the global scope.
                        // this means that it was previously overriden as a local variable, and then later set as a global.
                        // what we need to do here is move the variable to the global context instead, and move it's old reference
                        // to the local context.
                        variable.Context.Meta.RemoveGlobal(variable.Identifier);
                        // The variable is copied before it is stored globally, so the instance
                        // left in the deeper context keeps its own type and context.
                        variable = new GmlVariable(variable);
                        Context.Project.Global.Meta.InstanceVariables[variable.Identifier] = variable;
                    }
                }

                // Cleared on every assignment so a pending name cannot leak into the next function
                // expression that is visited.
                currentVarDeclIdent = null;

                // this is special: we do not want to walk left nor right nodes
                // even if they are null
                return 0;
            }
            else
            {
                return base.Visit(expression);
            }
        }

        public override int Visit(VarExpression expression)
        {
            Dictionary<string, GmlVariable> locals;
            if (expression.Type == VarExpression.VarDeclType.Global)
                locals = Context.Project.Global.Meta.LocalVariables; // AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA global var shit
            else if (expression.Type == VarExpression.VarDeclType.Static)
                locals = LocalContext.Meta.StaticVariables;
            else
                locals = LocalVariables;

            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                VarExpression.Declaration decl = expression.Declarations[i];

                if (decl.Name != null)
                {
                    GmlVariable variable = new GmlVariable(decl.Token, GmlType.Undefined, Context);
                    locals[decl.Name] = variable;

                    if (inheritanceStack.Count > 0)
                        Context.Meta.RedeclaredVariables[decl.Name] = new GmlVariable(decl.Token, variable.Type, Context);

                    if (decl.Initializer != null)
                    {
                        // set the currentVarDecl to signal to anything that executes next
                        // that the next location is a variable declaration.
                        // this is necessary for the correct resource to be inferred.
                        if (decl.Initializer is FunctionExpression)
                            currentVarDeclIdent = decl.Name;

                        int funcPre = functionStack.Count;
                        decl.Initializer.Accept(this);

                        ResourceContext? fncontext = (funcPre != functionStack.Count && functionStack.Count > 0) ? functionStack.Pop() : null;

                        if (fncontext != null)
                        {
                            // if the initializer is specifically a function declaration
                            // apply the documentation to the function, overriding the variable
                            variable.Type = new GmlType(eGmlType.Function, fncontext);
                            if (fncontext.DeclarationToken == null)
                                fncontext.DeclarationToken = decl.Token;

                            fncontext.Meta.Documentation = JsDocParser.Parse(expression.StartToken.Whitespace, Context.Project);
                        }
                    }

                    if (expression.Type == VarExpression.VarDeclType.Global)
                    {
                        // A global var declaration removes that name from the instance variables
                        // of every context in the project.
                        for (int ctx_idx = 0; ctx_idx < Context.Project.Contexts.Count; ctx_idx++)
                        {
                            Context.Project.Contexts[ctx_idx].Meta.InstanceVariables.Remove(decl.Name);
                        }
                    }
                    else if (expression.Type == VarExpression.VarDeclType.Static && Context.Type != ContextType.Function)
                    {
                        Context.RaiseLintMessage(decl.Token, "GM1037");
                    }

                    // Cleared per declaration so the next declaration in the same statement does
                    // not inherit the name.
                    currentVarDeclIdent = null;
                }
            }

            return 0;
        }

        public override int Visit(ArrayExpression expression)
        {
            if (expression.Left is IdentifierExpression identifier && identifier.Value == "argument")
            {
                // A non-constant index yields null, e.g. argument[2] gives 2 while argument[i]
                // gives null.
                int? idx = (int?)(expression.IndexX as NumberExpression)?.Value;
                // argument identity, so it's a variable access. conditionally track limits based
                // on the value of indx in argumentX
                Context.Meta.AddParameter(identifier.Token, idx);

                // we dont want to visit the argument identity, so we skip it. this does bypass
                // some level of checks, however, so we should keep an eye out if it causes any weirdness
            }
            else
            {
                expression.Left.Accept(this);
            }

            expression.IndexX?.Accept(this);
            expression.IndexY?.Accept(this);

            return 0;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            // Struct keys must not take the enclosing declaration name; it is restored afterwards
            // for the caller.
            string? pre = currentVarDeclIdent;
            currentVarDeclIdent = null;

            // iirc literal structs are the only place where implicit functions aren't actually anonymous,
            // so we need to propogate the names down the tree.
            for (int i = 0; i < expression.Definitions.Count; i++)
            {
                StructLiteralExpression.Definition def = expression.Definitions[i];

                int funcPre = functionStack.Count;
                def.Value?.Accept(this);

                ResourceContext? fncontext = (funcPre != functionStack.Count && functionStack.Count > 0) ? functionStack.Pop() : null;

                if (fncontext != null)
                {
                    // if the initializer is specifically a function declaration
                    // apply the documentation to the function, overriding the variable
                    fncontext.Meta.Documentation = JsDocParser.Parse(def.KeyToken.Whitespace, Context.Project);
                }
            }

            currentVarDeclIdent = pre;

            return 0;
        }

        public override int Visit(EnumExpression expression)
        {
            // A null result means the enum name was not added; a warning is raised and the members
            // are not recorded.
            ResourceContext? ctx = Context.Meta.AddEnum(expression.NameToken);

            if (ctx == null)
            {
                Context.RaiseLintMessage(expression.Token, expression.NameToken, "GM1006", expression.Name);
                return base.Visit(expression);
            }

            // Members count up from the last constant initializer, e.g. A, B = 5, C gives 0, 5, 6.
            int value = 0;
            GmlType type = new GmlType(eGmlType.Real, ctx);
            for (int i = 0; i < expression.Declarations.Count; i++)
            {
                EnumExpression.Declaration decl = expression.Declarations[i];

                if (decl.Identifier != null)
                {
                    // no initializer? no explanation needed for the assignment of value
                    if (decl.Initializer != null)
                    {
                        // Only an initializer that folds to a number sets the value; anything else
                        // warns and keeps counting from the previous value.
                        if (TreeOptimizer.From(Context, decl.Initializer) is NumberExpression expr)
                        {
                            value = (int)expr.Value;
                        }
                        else
                        {
                            Context.RaiseLintMessage(decl.IdentifierToken, decl.Initializer.EndToken, "GM1003");
                        }
                    }

                    // A duplicate member warns and the later declaration overwrites the earlier
                    // one.
                    if (ctx.Meta.InstanceVariables.ContainsKey(decl.Identifier))
                    {
                        Context.RaiseLintMessage(decl.IdentifierToken, "GM1004", decl.Identifier, expression.Name);
                    }

                    ctx.Meta.InstanceVariables[decl.Identifier] = new GmlVariable(decl.IdentifierToken, type, ctx);

                    // there's nothing special we need to do to track the enum initializer, let's just increment so that
                    // it is the value of the following enum, with no initializer, but with a preceeding initializer
                    value++;
                }
            }

            return base.Visit(expression);
        }

        public override int Visit(CallExpression expression)
        {
            // found a call with some name...
            // since functions are registered on a project-scale, we can assume the definition
            // has been resolved earlier in the compiling stage
            ResourceContext? keyCtx = null;
            string func = expression.Function;

            // regular function
            if (Context.Project.Contexts.TryGetFunction(func, out keyCtx))
            {
                if (!Context.Project.FunctionParentContexts.TryGetValue(func, out var parentContexts))
                {
                    parentContexts = new HashSet<string>();
                    Context.Project.FunctionParentContexts.Add(func, parentContexts);
                }

                if (Context.Type == ContextType.Event)
                {
                    if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out ResourceContext? evObject))
                        parentContexts.Add(evObject.Name);
                }
                else
                {
                    parentContexts.Add(Context.Name);
                }
            }
            // event_inherited() special case
            else if (expression.Function == "event_inherited" 
                && Context.Container is GMEvent ev
                && ev.eventType == 0
                && ev.parent is GMObject parent
                && parent.FindInheritedEvent(ev, out _) is GMEvent parentEvent
                && Context.Project.Contexts[parentEvent] is ResourceContext parentCtx
                && Context.Project.Contexts.TryGetObjectFromEvent(parentCtx, out keyCtx))
            {
            }

            // if we're inside of a new expression, do not capture
            // these functions; they should apply to separate instances
            bool inNewExpression = InNewExpression;
            // Calls inside a new expression are not merged, since they act on a separate instance.
            if (inNewExpression)
                keyCtx = null;
            

            if (keyCtx != null && Context != keyCtx)
            {
                // merge variables into current context...
                ResourceContext? curCtx;

                if (Context.Type == ContextType.Function)
                    curCtx = Context;
                else if (Context.Type == ContextType.Script)
                    curCtx = SelfContext;
                else
                    Context.Project.Contexts.TryGetObjectFromEvent(Context, out curCtx);

                if (curCtx != null && keyCtx != curCtx)
                {
                    // Instance variables of the called function or parent event object are copied
                    // into the caller's self context, keeping any name it already has.
                    foreach (var pair in keyCtx.Meta.InstanceVariables)
                    {
                        if (!curCtx.Meta.InstanceVariables.ContainsKey(pair.Value.Identifier))
                        {
                            curCtx.Meta.InstanceVariables[pair.Value.Identifier] = new GmlVariable(pair.Value);
                            if (curCtx == Context.Project.Global)
                                Context.Meta.AddGlobal(pair.Value.Identifier);
                        }
                    }
                }
            }

            // do not need
            var preIdent = currentVarDeclIdent;
            currentVarDeclIdent = null;

            // we declare new expression statements as their own unique execution unit so that we do not
            // accidentally superimpose their state onto the current context. this is horrible, but only lasts
            // as long as that context is AST-parented
            if (inNewExpression)
                newStack--;

            base.Visit(expression);

            if (inNewExpression)
                newStack++;

            currentVarDeclIdent = preIdent;

            return 0;
        }

        public override int Visit(NewExpression expression)
        {
            // slight hack on "new" expressions
            // we need to not actually reference lambda functions used in these expressions
            int preCount = functionStack.Count;
            string? origVarIdent = currentVarDeclIdent;
            currentVarDeclIdent = null;
            newStack++;
            expression.FunctionExpression.Accept(this);
            newStack--;
            currentVarDeclIdent = origVarIdent;
            // A function declared inside the new expression is discarded so no enclosing
            // declaration binds to it.
            if (preCount != functionStack.Count && functionStack.Count > 0)
                functionStack.Pop();

            return 0;
        }

        public override int Visit(WithExpression expression)
        {
            // no monad support for with{}
            return 0;
        }

        public override int Visit(MacroExpression expression)
        {
            if (DalroMex.Feather.GML.LanguageSpec.Spec.IsBuiltInIdentifier(expression.Name))
                Context.RaiseLintMessage(expression.NameToken, "GM1030", expression.Name);

            return 0;
        }
    }
}
