/*
 * Walks a parsed GML script or function to record what its resource context declares: globals
 * assigned through global.x, user macros, and nested function literals under derived names.
 * Everything is gathered into Context.Meta, which is reset first. The currentVarDeclIdent field
 * carries the name of the variable a function literal is being assigned to, so the literal can be
 * registered under that name; call and struct-literal visits hide it from their children. A
 * constructor that inherits from another function first walks the base function's root, using
 * inheritanceStack and a one-shot flag so the base is treated like a root.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using static DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule.Compiler;

public sealed class GmlCompilerDiscovery : ContextualVisitor
{
    /// <summary>
    /// Name of the identifier or var being assigned while its right-hand side is visited, otherwise
    /// null; a nested function literal is registered under it instead of its own name.
    /// </summary>
    private string? currentVarDeclIdent;
    
    /// <summary>
    /// Base functions being walked through inheritance. The top one prefixes names of literals
    /// found in a base, and the Contains check keeps a cycle of bases from recursing without end.
    /// </summary>
    private readonly Stack<FunctionExpression> inheritanceStack;
	/// <summary>
	/// Set just before a base function is visited so the next Visit(FunctionExpression) walks it
	/// like a root; cleared on entry so literals nested inside the base are not.
	/// </summary>
	private bool diveInheritanceOneShot;
	private readonly bool discoverFunctions;
    
    public GmlCompilerDiscovery(ResourceContext context, bool discoverFunctions) : base(context)
    {
        this.discoverFunctions = discoverFunctions;
        inheritanceStack = new Stack<FunctionExpression>(4);
        diveInheritanceOneShot = false;
    }
    
    public override int Visit(ScriptExpression expression)
    {
        //reset all stuff to empty
        Context.Meta.ResetDiscoverables();
        
        return base.Visit(expression);
    }
    
    public override int Visit(FunctionExpression expression)
    {
        // Roots and inherited bases are walked in full, in this order: parameter defaults, the
        // base chain, then the body, so base discoveries are recorded before the derived body's.
        if (Context.RootExpression == expression || diveInheritanceOneShot)
        {
	        diveInheritanceOneShot = false;
	        
	        // Runs only for the root function; base functions entered through inheritance keep
	        // the discoverables gathered earlier in this context.
	        if (inheritanceStack.Count == 0)
		        Context.Meta.ResetDiscoverables();
	        
	        for (var i = 0; i < expression.Parameters.Count; i++)
	        {
		        expression.Parameters[i].Initializer?.Accept(this);
	        }
	        
	        // The base is skipped when no function context has its name or when that context's
	        // root is not a function; with A inheriting from B inheriting from A, A is walked only
	        // once.
	        if (expression.Base is not null && Context.Project.Contexts.TryGetFunction(expression.Base.Function, out var baseContext))
	        {
		        if (baseContext.RootExpression is FunctionExpression baseFunc && !inheritanceStack.Contains(baseFunc))
		        {
			        diveInheritanceOneShot = true;
			        inheritanceStack.Push(baseFunc);
			        baseFunc.Accept(this);
			        inheritanceStack.Pop();
		        }
	        }
		    
            expression.Body.Accept(this);
        }
        else if (discoverFunctions)
        {
            // A nested function literal: its body is not visited here, only its name is derived
            // and registered.
            string fname;
            if (Context.Type == ContextType.Function)
            {
	            // The prefix is the enclosing function's name, or the base's name while diving
	            // through inheritance; e.g. var bar = function(){} inside foo gives foo$$bar.
	            fname = (inheritanceStack.Count > 0 ? inheritanceStack.Peek().FunctionName : Context.Name) + "$$";
	            fname += currentVarDeclIdent ?? expression.FunctionName;
            }
            else 
            if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objDeclContext))
            {
	            string verb, description;
	            // In an object event the prefix is the object name, an underscore, the event's
	            // short name and "$$", followed by the variable or function name.
	            fname = objDeclContext.Name + "_" + EventNames.GetShortName((GMEvent)Context.Container, out verb, out description) + "$$";
	            fname += currentVarDeclIdent ?? expression.FunctionName;
            }
            else
            {
	            fname = currentVarDeclIdent ?? expression.FunctionName;
            }
            
            // An unknown name becomes a new discoverable; a function context that already has the
            // name gets this literal as its root expression instead.
            if (!Context.Project.Contexts.TryGetFunction(fname, out var context))
            {
	            Context.Meta.AddFunction(fname, expression);
            }
            else
            {
                context.RootExpression = expression;
            }
        }
        return 0;
    }
    
    public override int Visit(BinaryOperatorExpression expression)
    {
        var op = expression.Operator;
        if (op == TokenType.Assign || op == TokenType.NullishCoalesceAssign)
        {
            string? ident = null;

            var leftAccessor = expression.Left as BinaryOperatorExpression;
            if (leftAccessor is { Operator: TokenType.Dot })
            {
                var accessor = leftAccessor.Left as IdentifierExpression;
                var field = leftAccessor.Right as IdentifierExpression;
                
                // global.name = ... records the global and returns early, so its right-hand side
                // is not walked and a function assigned there is not registered here.
                if (accessor?.Value == "global")
                {
                    Context.Meta.AddGlobal(field!.Value);
                    return 0;
                }
            }

            var ie = expression.Left as IdentifierExpression;
            if (ie is not null)
                ident = ie.Value;

            // The left side is walked before the name is set, so only the right-hand side sees it;
            // afterwards it goes back to null, not to an earlier value.
            expression.Left?.Accept(this);
            if (ident is not null)
            {
                currentVarDeclIdent = ident;
            }

            expression.Right?.Accept(this);
            if (ident is not null)
            {
                currentVarDeclIdent = null;
            }
        }
        else
        {
            expression.Left.Accept(this);
            expression.Right.Accept(this);
        }

        return 0;
    }
    
    public override int Visit(VarExpression expression)
    {
        for (var i = 0; i < expression.Declarations.Count; i++)
        {
            var decl = expression.Declarations[i];

            if (decl.Name is not null && decl.Initializer is not null)
            {
                // The name is set only when the initializer itself is a function literal; any
                // other initializer is walked with currentVarDeclIdent null.
                if (decl.Initializer is FunctionExpression)
                {
                    currentVarDeclIdent = decl.Name;
                }
                decl.Initializer.Accept(this);
                currentVarDeclIdent = null;
            }
        }
        
        return 0;
    }
    
    public override int Visit(MacroExpression expression)
    {
        if (Spec.IsBuiltInIdentifier(expression.Name))
        {
            return 0;
        }

        Context.Meta.AddMacro(expression);
        return 0;
    }
    
    public override int Visit(StructLiteralExpression expression)
    {
        // Hidden while the fields are walked, so a function literal in a struct field keeps its
        // own name; restored for the rest of the enclosing assignment.
        var tmp = currentVarDeclIdent;
        currentVarDeclIdent = null;
        for (var i = 0; i < expression.Definitions.Count; i++)
        {
            expression.Definitions[i].Value?.Accept(this);
        }
        currentVarDeclIdent = tmp;
        return 0;
    }
    
    public override int Visit(CallExpression expression)
    {
        // The same shielding applies to a call: in x = f(function(){}) the literal is not named x.
        var tmp = currentVarDeclIdent;
        currentVarDeclIdent = null;
        base.Visit(expression);
        currentVarDeclIdent = tmp;
        return 0;
    }
}
