/*
 * Enumerates every token kind the GML lexer can produce. The groups are literals and identifiers,
 * keywords, punctuation and accessors, assignment operators, arithmetic and bitwise operators,
 * comparisons, logical operators, macro markers and two terminal markers. Each member carries a
 * System.ComponentModel Description attribute with readable text, which can be read through
 * reflection to name a token in messages. Members have no explicit values, so each number is the
 * member's position counted from zero, and inserting a member shifts every later value.
 */
using System.ComponentModel;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Lexer
{
    public enum TokenType
    {
        [Description("identifier")]
        Identifier,
        [Description("number")]
        Number,
        [Description("string")]
        String,
        /// <summary>
        /// String, LiteralStringDouble, LiteralStringSingle and TemplateString all share the
        /// description "string", so the text alone cannot tell these kinds apart; compare the enum
        /// values instead.
        /// </summary>
        [Description("string")]
        LiteralStringDouble,
        [Description("string")]
        LiteralStringSingle,
        [Description("string")]
        TemplateString,
        [Description("template string terminator")]
        TemplateStringTerminator,
        [Description("delimiter")]
        Delimiter,

        [Description("true")]
        True,
        [Description("false")]
        False,

        /// <summary>
        /// The keyword kinds run from Var to Throw. Several descriptions name the whole construct
        /// rather than the bare keyword, such as "do..until statement" for Do.
        /// </summary>
        [Description("var")]
        Var,
        [Description("global")]
        Global,
        [Description("globalvar")]
        GlobalVar,
        [Description("static")]
        Static,
        [Description("enum")]
        Enum,
        [Description("return statement")]
        Return,
        [Description("if statement")]
        If,
        [Description("else expression")]
        Else,
        [Description("for statement")]
        For,
        [Description("while statement")]
        While,
        [Description("with statement")]
        With,
        [Description("repeat statement")]
        Repeat,
        [Description("do..until statement")]
        Do,
        [Description("until expression")]
        Until,
        [Description("continue expression")]
        Continue,
        [Description("break expression")]
        Break,
        [Description("switch statement")]
        Switch,
        [Description("case")]
        Case,
        [Description("default")]
        Default,
        [Description("exit statement")]
        Exit,
        [Description("function")]
        Function,
        [Description("constructor")]
        Constructor,
        [Description("new statement")]
        New,
        [Description("delete statement")]
        Delete,
        [Description("try statement")]
        Try,
        [Description("catch statement")]
        Catch,
        [Description("finally statement")]
        Finally,
        [Description("throw statement")]
        Throw,

        [Description("';'")]
        Semicolon,
        [Description("','")]
        Comma,
        [Description("'.'")]
        Dot,
        [Description("':'")]
        Colon,
        /// <summary>
        /// Each accessor kind covers a two-character opener made of '[' plus a marker, while a
        /// plain '[' is LeftSquare.
        /// </summary>
        [Description("'[|'")]
        AccessorList,
        [Description("'[?'")]
        AccessorMap,
        [Description("'[#'")]
        AccessorGrid,
        [Description("'[@'")]
        AccessorArray,
        [Description("'[$'")]
        AccessorStruct,

        /// <summary>
        /// Assign covers both '=' and ':=' per its description. A lone '=' also appears in
        /// EqualTo's description, so which kind it becomes is decided outside this enum.
        /// </summary>
        [Description("'=' or ':='")]
        Assign,
        [Description("'+='")]
        AddAssign,
        [Description("'-='")]
        SubAssign,
        [Description("'*='")]
        MulAssign,
        [Description("'/='")]
        DivAssign,
        [Description("'%='")]
        ModAssign,
        [Description("'<<='")]
        BitLeftShiftAssign,
        [Description("'>>='")]
        BitRightShiftAssign,
        [Description("'??='")]
        NullishCoalesceAssign,
        [Description("'|='")]
        BitOrAssign,
        [Description("'&='")]
        BitAndAssign,
        [Description("'^='")]
        BitXorAssign,
        [Description("'('")]
        LeftParen,
        [Description("')'")]
        RightParen,
        [Description("'['")]
        LeftSquare,
        [Description("']'")]
        RightSquare,
        [Description("'{'")]
        LeftBrace,
        [Description("'}'")]
        RightBrace,
        [Description("'?'")]
        Ternary,

        [Description("'+'")]
        Add,
        [Description("'-'")]
        Subtract,
        [Description("'*'")]
        Multiply,
        /// <summary>
        /// The descriptions of Divide, Modulo, BitXor and Not list a word alias beside the symbol,
        /// so one kind stands for two spellings.
        /// </summary>
        [Description("'/' or 'div'")]
        Divide,
        [Description("'%' or 'mod'")]
        Modulo,
        [Description("'++'")]
        Increment,
        [Description("'--'")]
        Decrement,
        [Description("'<<'")]
        BitLeftShift,
        [Description("'>>'")]
        BitRightShift,
        [Description("'??'")]
        NullishCoalesce,
        [Description("'&'")]
        BitAnd,
        [Description("'|'")]
        BitOr,
        [Description("'^' or 'xor'")]
        BitXor,
        /// <summary>
        /// BitNot and Not both describe '!', and only Not also names 'not'.
        /// </summary>
        [Description("'!'")]
        BitNot,
        [Description("'!' or 'not'")]
        Not,

        [Description("'=' or '=='")]
        EqualTo,
        [Description("'!='")]
        NotEqualTo,
        [Description("'>'")]
        GreaterThan,
        [Description("'>='")]
        GreaterThanOrEqual,
        [Description("'<'")]
        LesserThan,
        [Description("'<='")]
        LesserThanOrEqual,

        [Description("'&&' or 'and'")]
        ConditionalAnd,
        [Description("'||' or 'or'")]
        ConditionalOr,
        /// <summary>
        /// Unlike the two kinds above it, ConditionalXor lists only the symbol '^^' and no word
        /// alias.
        /// </summary>
        [Description("'^^'")]
        ConditionalXor,
        [Description("::")]
        Scope,
        [Description("'then'")]
        Then,

        /// <summary>
        /// Per their descriptions, Macro marks a macro declaration and MacroTerminator marks where
        /// it ends.
        /// </summary>
        [Description("macro declaration")]
        Macro,
        [Description("macro terminator")]
        MacroTerminator,

        /// <summary>
        /// Error and EndOfStream use angle-bracketed descriptions because they mark a failed read
        /// and the end of input, not text found in the source.
        /// </summary>
        [Description("<Error>")]
        Error,
        [Description("<End of Script>")]
        EndOfStream,
    }
}
