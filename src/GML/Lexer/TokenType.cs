/*
 * Lists every token kind and gives each one a display string through the System.ComponentModel
 * Description attribute. The kinds are grouped as operands, keywords, operators and special
 * markers. Several kinds share one string, and some strings name both a symbol and a word
 * spelling, such as '%' or 'mod'.
 */
using System.ComponentModel;

namespace DalroMex.Feather.GML.Lexer
{
    /// <summary>
    /// Values are implicit, counting from Identifier at 0. Inserting or moving a member renumbers
    /// every member after it, so anything that stores or compares these as integers would see
    /// different kinds.
    /// </summary>
    public enum TokenType
    {
        // Operands
        [Description("identifier")]                                  Identifier,
        [Description("number")]                                      Number,
        /// <summary>
        /// String and the four kinds after it share the Description "string", so that text alone
        /// cannot tell, say, LiteralStringDouble from TemplateStringPart.
        /// </summary>
        [Description("string")]                                      String,
        [Description("string")]                                      LiteralStringDouble,
        [Description("string")]                                      LiteralStringSingle,
        [Description("string")]                                      TemplateString,
        [Description("string")]                                      TemplateStringPart,
        [Description("template string terminator")]                  TemplateStringTerminator,
        // Delimiters
        [Description("delimiter")]                                   Delimiter,
        // Keywords
        [Description("true")]                                        True,
        [Description("false")]                                       False,
        [Description("var")]                                         Var,
        [Description("global")]                                      Global,
        [Description("globalvar")]                                   GlobalVar,
        [Description("static")]                                      Static,
        [Description("enum")]                                        Enum,
        /// <summary>
        /// From Return on, most keyword descriptions name the construct, such as "if statement",
        /// rather than only the keyword.
        /// </summary>
        [Description("return statement")]                            Return,
        [Description("if statement")]                                If,
        [Description("else expression")]                             Else,
        [Description("for statement")]                               For,
        [Description("while statement")]                             While,
        [Description("with statement")]                              With,
        [Description("repeat statement")]                            Repeat,
        [Description("do..until statement")]                         Do,
        [Description("until expression")]                           Until,
        [Description("continue expression")]                         Continue,
        [Description("break expression")]                            Break,
        [Description("switch statement")]                           Switch,
        [Description("case")]                                        Case,
        [Description("default")]                                     Default,
        [Description("exit statement")]                              Exit,
        [Description("function")]                                    Function,
        [Description("constructor")]                                 Constructor,
        [Description("new statement")]                               New,
        [Description("delete statement")]                            Delete,
        [Description("try statement")]                               Try,
        [Description("catch statement")]                             Catch,
        [Description("finally statement")]                           Finally,
        [Description("throw statement")]                             Throw,

        // Operators
        // ...Delimiters
        [Description("';'")]                                         Semicolon,
        [Description("','")]                                         Comma,
        [Description("'.'")]                                         Dot,
        [Description("':'")]                                         Colon,
        /// <summary>
        /// Each two-character opener such as '[|' or '[$' has a kind of its own, separate from the
        /// plain '[' of LeftSquare.
        /// </summary>
        [Description("'[|'")]                                        AccessorList,
        [Description("'[?'")]                                        AccessorMap,
        [Description("'[#'")]                                        AccessorGrid,
        [Description("'[@'")]                                        AccessorArray,
        [Description("'[$'")]                                        AccessorStruct,
        // ...Assignment
        [Description("'=' or ':='")]                                 Assign,
        /// <summary>
        /// Assign covers both '=' and ':=', while each compound assignment has its own kind.
        /// </summary>
        [Description("'+='")]                                        AddAssign,
        [Description("'-='")]                                        SubAssign,
        [Description("'*='")]                                        MulAssign,
        [Description("'/='")]                                        DivAssign,
        [Description("'%='")]                                        ModAssign,
        [Description("'<<='")]                                       BitLeftShiftAssign,
        [Description("'>>='")]                                       BitRightShiftAssign,
        [Description("'??='")]                                       NullishCoalesceAssign,
        [Description("'|='")]                                        BitOrAssign,
        [Description("'&='")]                                        BitAndAssign,
        [Description("'^='")]                                        BitXorAssign,
        // ...Parentheses
        [Description("'('")]                                         LeftParen,
        [Description("')'")]                                         RightParen,
        [Description("'['")]                                         LeftSquare,
        [Description("']'")]                                         RightSquare,
        [Description("'{'")]                                         LeftBrace,
        [Description("'}'")]                                         RightBrace,
        // ...Ternary
        [Description("'?'")]                                         Ternary,
        // ...Arithmetic
        [Description("'+'")]                                         Add,
        [Description("'-'")]                                         Subtract,
        [Description("'*'")]                                         Multiply,
        /// <summary>
        /// Divide, Modulo and BitXor each cover a symbol and a word spelling ('div', 'mod', 'xor'),
        /// as do Not, ConditionalAnd and ConditionalOr further down.
        /// </summary>
        [Description("'/' or 'div'")]                                Divide,
        [Description("'%' or 'mod'")]                                Modulo,
        /// <summary>
        /// Only one kind exists for each of Increment and Decrement, serving both prefix and
        /// postfix use, which PrecedenceTable ranks at 15 and 17.
        /// </summary>
        [Description("'++'")]                                        Increment,
        [Description("'--'")]                                        Decrement,
        [Description("'<<'")]                                        BitLeftShift,
        [Description("'>>'")]                                        BitRightShift,
        [Description("'??'")]                                        NullishCoalesce,
        [Description("'&'")]                                         BitAnd,
        [Description("'|'")]                                         BitOr,
        [Description("'^' or 'xor'")]                                BitXor,
        /// <summary>
        /// BitNot's text is "'!'", the same symbol that also appears in Not's description.
        /// </summary>
        [Description("'!'")]                                         BitNot,
        [Description("'!' or 'not'")]                                Not, // could be logical not!
        /// <summary>
        /// EqualTo lists '=' as well as '==', and Assign lists '=' too, so the single character '='
        /// appears under two kinds.
        /// </summary>
        [Description("'=' or '=='")]                                 EqualTo,
        [Description("'!='")]                                        NotEqualTo,
        [Description("'>'")]                                         GreaterThan,
        [Description("'>='")]                                        GreaterThanOrEqual,
        [Description("'<'")]                                         LesserThan,
        [Description("'<='")]                                        LesserThanOrEqual,
        [Description("'&&' or 'and'")]                               ConditionalAnd,
        [Description("'||' or 'or'")]                                ConditionalOr,
        [Description("'^^'")]                                        ConditionalXor,
        [Description("::")]                                          Scope, // could be ternary shorthand!
        // ...Misc Keywords
        [Description("'then'")]                                      Then,

        // GM2.3 macros
        [Description("macro declaration")]                           Macro,
        /// <summary>
        /// Going by their Description texts, Macro marks a macro declaration and MacroTerminator
        /// its end.
        /// </summary>
        [Description("macro terminator")]                            MacroTerminator,

        // Special
        [Description("<Error>")]                                     Error,
        /// <summary>
        /// EndOfStream is the last member, so its value is one less than the member count; its
        /// display text is "&lt;End of Script&gt;".
        /// </summary>
        [Description("<End of Script>")]                             EndOfStream,
    }
}
