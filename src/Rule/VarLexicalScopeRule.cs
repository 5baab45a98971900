/*
 * Reports two scoping problems with local variables. GM2043 is raised for a name used outside the
 * block that declared it or before its declaration. GM2044 is raised for a var that repeats a name
 * still in scope. Each function has a VarContext that holds which locals are visible, the names
 * each open block declared, and uses of names not yet declared. Block-like nodes call EnterBlock
 * and ExitBlock around the base walk, declarations go through RegisterDeclaration, and identifier
 * reads go through RegisterIdentifier. Function bodies swap in a fresh VarContext and restore the
 * enclosing one afterwards.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

#nullable enable
namespace DalroMex.Feather.Rule;

[GmlVisitor]
sealed class VarLexicalScopeRule : ContextualVisitor
{
    /// <summary>
    /// Contexts of the enclosing functions, pushed when a function is entered and popped when it is
    /// left.
    /// </summary>
    Stack<VarContext>? prevCtx;
    /// <summary>
    /// Context of the function currently being walked, created on first need.
    /// </summary>
    VarContext? varCtx;

    public VarLexicalScopeRule(ResourceContext context) : base(context)
    {

    }

    public override int Visit(ScriptExpression expression)
    {
        if(FeatherRuntime.Settings.LintRule.GM2043 == LintType.Ignore
          && FeatherRuntime.Settings.LintRule.GM2044 == LintType.Ignore)
            return default;

        return base.Visit(expression);
    }

    /// <summary>
    /// For a function, the current context is saved and replaced with an empty one. For a plain
    /// block, the enclosing block's list of declared names is pushed, and a new list starts lazily
    /// on the first declaration.
    /// </summary>
    void EnterBlock(bool functionScope = false)
    {
        if(prevCtx == null)
        {
            prevCtx = new(4);
        }

        if(varCtx == null)
        {
            varCtx = new();
        }

        if(functionScope)
        {
            prevCtx.Push(varCtx);
            varCtx = new();
        }
        else
        {
            varCtx.blocks ??= new(4);
            varCtx.blocks.Push(varCtx.currentBlock);
            varCtx.currentBlock = null;
        }
    }

    void ExitBlock(bool functionScope = false)
    {
        if(varCtx == null) return;

        if(functionScope)
        {
            varCtx = prevCtx!.Pop();
        }
        else
        {
            if(varCtx.currentBlock != null)
            {
                for(int i = 0; i < varCtx.currentBlock.Count; i++)
                {
                    var var = varCtx.currentBlock[i];
                    varCtx.localVars ??= new(4);
                    // Names declared in the closing block stay in localVars but lose VISIBLE. For
                    // example, in { var a = 1; } show(a); the second a gives GM2043, and a later
                    // var a is not treated as a redeclaration.
                    varCtx.localVars[var] &= ~VarFlags.VISIBLE;
                }
            }

            varCtx.currentBlock = varCtx.blocks!.Pop();
        }
    }

    void RegisterIdentifier(Token token)
    {
        var name = token.Value;
        if (Context.Project.Macros.ContainsKey(name)) return;

        varCtx ??= new();
        // A known local without VISIBLE was declared in a block that has since closed.
        if(varCtx.localVars != null
          && varCtx.localVars.TryGetValue(name, out var varFlags))
        {
            if((varFlags & VarFlags.VISIBLE) == 0)
            {
                Context.RaiseLintMessage(token, "GM2043", name);
            }

            // The flag set for an assignment in Visit(BinaryOperatorExpression) is cleared by the
            // first known local read after it.
            if(varCtx.silenceLocalReadError)
            {
                varCtx.silenceLocalReadError = false;
                return;
            }
        }
        else
        {
            // An unknown name is kept with every token that used it, so a later declaration in the
            // same function can report each earlier use.
            varCtx.freeVars ??= new(4);
            if(!varCtx.freeVars.TryGetValue(name, out var tokens))
            {
                tokens = new(4);
                varCtx.freeVars.Add(name, tokens);
            }
            tokens.Add(token);
        }
    }

    void RegisterDeclaration(Token? token, bool isInitialised)
    {
        var name = token!.Value;
        if (string.IsNullOrEmpty(name)) return;

        varCtx ??= new();
        varCtx.currentBlock ??= new(4);

        // Uses recorded before this declaration are reported as GM2043 and then removed, so each
        // is reported once. In show(b); var b = 2; the b inside show is flagged here.
        if(varCtx.freeVars != null
          && varCtx.freeVars.TryGetValue(name, out var tokens))
        {
            varCtx.freeVars.Remove(name);
            for(var i = 0; i < tokens.Count; i++)
            {
                Context.RaiseLintMessage(tokens[i], "GM2043", name);
            }
        }

        // A name whose VISIBLE flag is still set is a redeclaration and gets GM2044, as with the
        // second var in var c; var c;. Otherwise the name joins the current block's list so
        // ExitBlock can hide it later.
        if(varCtx.localVars != null
          && varCtx.localVars.TryGetValue(name, out var varFlags)
          && (varFlags & VarFlags.VISIBLE) != 0)
        {
            Context.RaiseLintMessage(token, "GM2044", name);
        }
        else
        {
            varCtx.currentBlock.Add(name);
        }

        // Either way the name ends up visible, which also makes a local hidden by an earlier
        // closed block visible again.
        varFlags = VarFlags.VISIBLE;
        varCtx.localVars ??= new(4);
        varCtx.localVars[name] = varFlags;
    }

    public override int Visit(FunctionExpression expression)
    {
        EnterBlock(true);
        // Parameters are declared in the fresh context before the body is walked, so uses in the
        // body find them visible.
        for(var i = 0; i < expression.Parameters.Count; i++)
        {
            var parameter = expression.Parameters[i];
            RegisterDeclaration(parameter.Token, true);
        }

        var result = base.Visit(expression);

        ExitBlock(true);

        return result;
    }

    public override int Visit(VarExpression expression)
    {
        var tokenType = expression.Token.Type;
        // Only var and static statements declare locals. Any other kind of statement is not walked
        // at all, since the base walk is never called here.
        if(tokenType == TokenType.Var
          || tokenType == TokenType.Static)
        {
            for(int i = 0; i < expression.Declarations.Count; i++)
            {
                var declaration = expression.Declarations[i];
                // Each name is declared before its own initializer is walked, so the initializer
                // sees the name as an existing local.
                RegisterDeclaration(declaration.Token, declaration.Initializer != null);
                declaration.Initializer?.Accept(this);
            }
        }
        
        return default;
    }

    public override int Visit(IdentifierExpression expression)
    {
        RegisterIdentifier(expression.Token);
        return base.Visit(expression);
    }

    public override int Visit(BlockExpression expression)
    {
        // Only a braced block opens a scope; an unbraced statement list shares the enclosing
        // block's names.
        bool blockStatement = expression.LeftBraceToken != null;
        if(blockStatement)
            EnterBlock();

        var result = base.Visit(expression);

        if(blockStatement)
            ExitBlock();

        return result;
    }

    public override int Visit(ForExpression expression)
    {
        // The loop header and body share one scope, so a var declared in the header is hidden once
        // the loop ends.
        EnterBlock();
        var result = base.Visit(expression);
        ExitBlock();
        return result;
    }

    public override int Visit(SwitchExpression expression)
    {
        EnterBlock();
        var result = base.Visit(expression);
        ExitBlock();
        return result;
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        var tokenType = expression.Token.Type;
        // For a dot access only the left side is walked, so the member name on the right is
        // neither read as a local nor recorded as an undeclared use.
        if(tokenType == TokenType.Dot)
        {
            expression.Left.Accept(this);

            return 0;
        }

        IdentifierExpression? left = null;
        if(expression.Left is ArrayExpression ae)
            left = ae.Left as IdentifierExpression;
        left ??= expression.Left as IdentifierExpression;
        // An assignment whose target is an identifier, possibly indexed as an array, sets
        // silenceLocalReadError before the target is visited.
        if(tokenType == TokenType.Assign && left != null)
        {
            varCtx ??= new();
            varCtx.silenceLocalReadError = true;
        }
        return base.Visit(expression);
    }
}
