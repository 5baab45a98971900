/*
 * Reads "Feather" directives from the whitespace and comments in front of tokens and records them
 * in Context.Messages, each with its token's line. Every statement or expression visit hands its
 * StartToken to ProcessDirectives before descending. A root function first copies directives from
 * each ancestor context. A nested function literal is not descended into; only the text before its
 * Token is read. After a script or root function has been walked, ClearOffendingMessages is called
 * on the context's messages.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using Expression = DalroMex.Feather.GML.Parser.Expressions.Expression;

namespace DalroMex.Feather.Rule.Feather;

internal sealed class LintMessageDirectiveVisitor : ContextualVisitor
{
    /// <summary>
    /// Characters that end a rule code: a space or either half of a line break.
    /// </summary>
    private static readonly char[] CodeTerminationChars = new[]{' ', '\r', '\n'};
    
    public LintMessageDirectiveVisitor(ResourceContext context) : base(context)
    {
        
    }
    
    private void ProcessDirectives(Token token)
    {
        if (token == null)
            return;
        
        string whitespace = token.Whitespace;
        int offset = 0;
        while (offset < whitespace.Length)
        {
            // Searches for the tail of the word and checks its first letter separately, so
            // "Feather" and "feather" both match; a match at index 0, or no match, ends the scan.
            var ignoreIndex = whitespace.IndexOf("eather", offset, StringComparison.Ordinal);
            if (ignoreIndex < 1)
            {
                break;
            }
            
            var charBeforeIgnore = whitespace[ignoreIndex - 1];
            if (charBeforeIgnore != 'F' &&
                charBeforeIgnore != 'f')
            {
                offset = ignoreIndex + 1;
                continue;
            }
            
            // ignoreIndex now points just past "Feather", and the mode word runs from the next
            // character to the following space. E.g. in "// Feather disable GM1234\r\n" the match
            // is at 4, ignoreIndex becomes 10, space is 18 and mode is "disable".
            ignoreIndex += 6;
            
            var space = whitespace.IndexOf(' ', ignoreIndex+1);
            // Without a later space there is no complete mode word, so the scan moves on.
            if (space == -1)
            {
                offset = ignoreIndex + 1;
                continue;
            }
            
            LintMessageDirectiveType directive;
            var mode = whitespace.Substring(ignoreIndex + 1, space - ignoreIndex - 1);
            // disable and ignore mean the same, as do restore and enable.
            if (mode == "disable" || mode == "ignore")
            {
                directive = LintMessageDirectiveType.Disable;
                // Looks one word ahead for "once", taking the word up to the next space. For
                // "disable once GM1234", the word is at 19 to 22 and onceIndex is 23; the result
                // is DisableOnce, and space moves to 23 so the code is read after it.
                var onceIndex = whitespace.IndexOf(' ', space + 1);
                if (onceIndex != -1)
                {
                    var onceOffset = ignoreIndex + (space - ignoreIndex) + 1;
                    var once = whitespace.Substring(onceOffset, onceIndex - onceOffset);
                    if (once == "once")
                    {
                        directive = LintMessageDirectiveType.DisableOnce;
                        space = onceIndex;
                    }
                }
            }
            else if (mode == "restore" || mode == "enable")
            {
                directive = LintMessageDirectiveType.Restore;
            }
            else if (mode == "use")
            {
                directive = LintMessageDirectiveType.UseProfile;
            }
            else
            {
                // An unknown word is skipped, and scanning resumes at its trailing space.
                offset = space;
                continue;
            }
            
            string code = string.Empty;
            
            // The code runs to the next space or line break; in the first example it is "GM1234"
            // at 19, and space ends on the '\r' at 25. When no terminator is left, the code stays
            // empty and space is unchanged.
            var nextSpace = whitespace.IndexOfAny(CodeTerminationChars, space + 1);
            if (nextSpace != -1)
            {
                space++;
                code = whitespace.Substring(space, nextSpace - space);
                space = nextSpace;
            }
            
            if (directive == LintMessageDirectiveType.UseProfile)
            {
                // Profile names are lowercased; rule codes keep their case.
                code = code.ToLowerInvariant();
            }
            
            string? path;
            // An optional " in " right after the code introduces a path; in the example the '\r'
            // at 25 is not a space, so path is null.
            if (whitespace.Length < space + 4 || whitespace[space] != ' ' || whitespace[space + 1] != 'i' || whitespace[space + 2] != 'n' || whitespace[space + 3] != ' ')
            {
                path = null;
            }
            else
            {
                space += 4;
                StringBuilder sb = new StringBuilder(whitespace.Length);
                // A path may contain letters, digits, spaces, '/', '*' and '.', with backslashes
                // turned into '/'; the first other character, such as a line break, ends it.
                for (var i = space; i < whitespace.Length; i++)
                {
                    char c = whitespace[i];
                    if (c == '\\')
                    {
                        sb.Append('/');
                        continue;
                    }
                    if (!char.IsLetterOrDigit(c) && c != ' ' && c != '/' && c != '*' && c != '.')
                    {
                        break;
                    }
                    sb.Append(c);
                }
                
                path = sb.ToString();
                if (path.Length > 0 && path[0] is '.')
                {
                    sb.Clear();
                    sb.Append(LintMessageDirective.GetViewPath(token.Resource.parent));
                    sb.Append(path.Substring(1, path.Length - 1));
                    path = sb.ToString();
                }
            }
                
            // The next search starts just past the code, or just past " in " when a path was read.
            Context.Messages.AddDirective(code, token.Line, directive, path);
            offset = space + 1;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ProcessExpression(Expression expr)
    {
        // A null expression throws here, while a null StartToken is simply ignored by
        // ProcessDirectives.
        if (expr == null)
            throw new ArgumentNullException(nameof(expr));
        
        ProcessDirectives(expr.StartToken);
    }
    
    public override int Visit(ScriptExpression expression)
    {
        // Directives before the script's first token are read before any child is visited.
        ProcessExpression(expression);
        
        base.Visit(expression);
        Context.Messages.ClearOffendingMessages();
        return 0;
    }
    
    public override int Visit(FunctionExpression expression)
    {
        if (Context.RootExpression == expression)
        {
            // Directives already held by each enclosing context are copied in, following
            // ParentContext until it runs out or leads back to this context.
            var walker = Context.ParentContext;
            while (walker != null && walker != Context)
            {
                Context.Messages.AddRangeDirective(walker.Messages);
                walker = walker.ParentContext;
            }
            
            base.Visit(expression);
            Context.Messages.ClearOffendingMessages();
        }
        else
        {
            // A nested function literal contributes only the directives before its Token; its
            // parameters and body are not walked here.
            ProcessDirectives(expression.Token);
        }
        return 0;
    }
    
    /// <summary>
    /// Every visit below reads directives before descending, so an outer statement registers its
    /// directives ahead of the expressions nested in it.
    /// </summary>
    public override int Visit(NewExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(DeleteExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(TryCatchFinallyExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ThrowExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(StructLiteralExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(TernaryExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(BreakExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ContinueExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(DoUntilExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ExitExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ForExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(IfExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(RepeatExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ReturnExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(SwitchExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(VarExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(WhileExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(WithExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(EnumExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(EmptyExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(AccessorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ArrayExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(ArrayLiteralExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(BinaryOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(BlockExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(BooleanExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(CallExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(IdentifierExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(MacroExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(NumberExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(PostfixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(PrefixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    
    public override int Visit(StringExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
}
