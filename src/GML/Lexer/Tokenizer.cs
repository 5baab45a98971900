/*
 * Turns one resource's source text into a lazy stream of tokens, reading left to right with a
 * single cursor and line counters that all the helpers share. Whitespace and comments are not
 * tokens; they build up in a buffer and ride on the next token emitted. Strings, template strings
 * with nested interpolations, identifiers and keywords, numbers and operators are told apart by
 * their first one or two characters, and identifiers that name a macro are replaced by the tokens
 * of the macro body. The cursor is never reset, so one instance can be enumerated only once, and
 * after the input ends it yields EndOfStream without end, so callers must stop at the first one.
 */
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Resources;

namespace DalroMex.Feather.GML.Lexer {
    public sealed class Tokenizer : IEnumerable<Token> {
        private readonly string source;
        private readonly int length;
        /// <summary>
        /// Cursor into source; only TakeChar and TakeIfNext advance it, and only TakeChar updates
        /// the line counters.
        /// </summary>
        private int index;
        private int currentLine;
        /// <summary>
        /// Index of the first character on the current line; a column is index minus this plus one,
        /// so the first character of a line is column 1.
        /// </summary>
        private int currentLineStartIndex;
        private readonly ResourceBase resourceId;
        private readonly LintMessageCollection lintMessages;
        /// <summary>
        /// Whitespace and comment text gathered since the last token; it is copied into the next
        /// token's Whitespace and then cleared.
        /// </summary>
        private readonly StringBuilder precedingWhitespace;
        private readonly StringBuilder literalBuilder;
        /// <summary>
        /// May be null, in which case no identifier is expanded.
        /// </summary>
        private readonly IReadOnlyDictionary<string, GmlMacro> macros;
        /// <summary>
        /// Set after a #macro token and held until an unescaped newline or the end of input, where
        /// a MacroTerminator is emitted; identifiers are not expanded while it is set.
        /// </summary>
        private bool isMacroExpression;

        /// <summary>
        /// Holds one entry per open template interpolation, counting how many plain braces are open
        /// inside it; a '}' seen while the top entry is 0 closes the interpolation and resumes the
        /// template text.
        /// </summary>
        private readonly Stack<int> templateBraceDepths;
        private static readonly OperatorDictionary Operators;
        private static readonly Dictionary<string, TokenType> Keywords;

        public Tokenizer(string source, ResourceBase resourceId, LintMessageCollection lintMessages, IReadOnlyDictionary<string, GmlMacro> macros = null) {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            length = source.Length;
            this.resourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
            this.lintMessages = lintMessages ?? throw new ArgumentNullException(nameof(lintMessages));
            this.macros = macros;
            literalBuilder = new StringBuilder(64);
            precedingWhitespace = new StringBuilder(64);
            index = 0;
            currentLine = 1;
            currentLineStartIndex = 0;
            isMacroExpression = false;
            templateBraceDepths = new Stack<int>();
        }

        public IEnumerator<Token> GetEnumerator() {
            while (index < length) {
                // Inside a macro body, whitespace is skipped with backslash continuation, and an
                // unescaped newline or the end of input closes the body with a MacroTerminator.
                if (isMacroExpression) {
                    if (IgnoreWhitespace(takeBackslash: true)) {
                        yield return new Token(TokenType.MacroTerminator, null, precedingWhitespace.ToString(), resourceId, currentLine, ((index - currentLineStartIndex) + 1), index);
                        isMacroExpression = false;
                        continue;
                    }
                } else if (IgnoreWhitespace()) {
                    break;
                }
                // Comments go into precedingWhitespace, and restarting the loop skips any
                // whitespace after them.
                if (IgnoreComments()) {
                    continue;
                }
                // Start line and index are saved before anything is consumed, so strings that span
                // lines report where they began.
                int startLine = currentLine;
                int startIndex = index;
                char chFirst = PeekChar();
                char chSecond = PeekChar(1);
                // For $"a{x}b", the '}' after x arrives with a top depth of 0, so it is lexed as
                // the start of the template part "b".
                bool isTemplateTail = chFirst == '}' && templateBraceDepths.Count > 0 && templateBraceDepths.Peek() == 0;
                // Only $", @', @", " or a template tail start a string; a bare single quote falls
                // through to the error path.
                if ((chFirst == '$' && chSecond == '"') || isTemplateTail || (chFirst == '@' && chSecond == '\'') || (chFirst == '@' && chSecond == '"') || chFirst == '"') {
                    bool isEscaped = false;

                    // check whether this string is interpolated
                    bool isVerbatim = TakeIfNext('@');
                    bool isTemplate = TakeIfNext('$') || isTemplateTail;
                    // For a template tail this takes the '}', which is why the terminator is reset
                    // to '"' below.
                    char terminator = TakeChar(); // either " or ', as only these can terminate strings
                    TokenType tokenType;
                    if (isVerbatim) {
                        tokenType = terminator == '"' ? TokenType.LiteralStringDouble : TokenType.LiteralStringSingle;
                    } else if (isTemplateTail) {
                        // Closes the interpolation whose brace was just consumed.
                        templateBraceDepths.Pop();
                        tokenType = TokenType.TemplateStringPart;
                        terminator = '"';
                    } else if (isTemplate) {
                        tokenType = TokenType.TemplateString;
                    } else {
                        tokenType = TokenType.String;
                    }

                    literalBuilder.Clear();
                    // Stays true for template pieces until a '{' stops the scan; in that case the
                    // interpolation follows and no TemplateStringTerminator is emitted yet.
                    bool isTemplateTerminated = isTemplate;
                    bool unterminatedString = false;
                    // Saved because TakeChar moves the line start when a string spans newlines,
                    // while the token's column must use the line the string began on.
                    int slCurrentLineStartIndex = currentLineStartIndex;

                    while (true) {
                        if (index >= length) {
                            // Reaching the end before the terminator still yields the partial
                            // text, with a GM1100 error attached.
                            unterminatedString = true;
                            break;
                        }
                        chFirst = TakeChar();

                        // Neither the terminator nor the interpolation '{' is appended to the
                        // value.
                        if (chFirst == terminator && !isEscaped) {
                            break;
                        } else if (chFirst == '{' && !isEscaped && isTemplate) {
                            // A new interpolation starts with no plain braces open, and the tokens
                            // inside it are lexed normally.
                            templateBraceDepths.Push(0);
                            isTemplateTerminated = false;
                            break;
                        }
                        // Escapes are kept as written, not decoded: the source "a\"b" gives the
                        // value a\"b.
                        literalBuilder.Append(chFirst);

                        // A backslash escapes the next character unless it is itself escaped: in
                        // the source "x\\" the second backslash clears the flag, so the following
                        // quote ends the string. Verbatim strings never escape.
                        if (!isVerbatim) {
                            // technically " inside @" is escaped, but (so far as I know) GM does nothing with it
                            isEscaped = !isEscaped && chFirst == '\\';
                        }
                    }
                    Token stringToken = new(tokenType, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, startLine, startIndex - slCurrentLineStartIndex + 1, startIndex);
                    if (unterminatedString) {
                        lintMessages.Add(LintType.Error, stringToken, "GM1100", "Unterminated string.");
                    }
                    yield return stringToken;
                    precedingWhitespace.Clear();
                    // Emitted after the last template text with empty whitespace and the string's
                    // start position, marking the end of the whole template.
                    if (isTemplateTerminated) {
                        yield return new Token(TokenType.TemplateStringTerminator, null, "", resourceId, startLine, startIndex - slCurrentLineStartIndex + 1, startIndex);
                    }
                } else if (IsLetter(chFirst) || chFirst == '_') {
                    literalBuilder.Clear();
                    TakeWhile(literalBuilder, static bool (c) => IsLetterOrDigit(c) || c == '_');
                    string ident = literalBuilder.ToString();
                    // Keyword words become their token types, including aliases such as begin to
                    // LeftBrace and mod to Modulo; these aliases do not change
                    // templateBraceDepths, which only the operator path updates.
                    Token identifierToken = new(
                        Keywords.TryGetValue(ident, out TokenType tokenType) ? tokenType : TokenType.Identifier,
                        ident,
                        precedingWhitespace.ToString(),
                        resourceId,
                        currentLine,
                        startIndex - currentLineStartIndex + 1,
                        startIndex
                    );
                    // A matching macro name is replaced by its body's tokens, each linked back to
                    // this identifier; the name right after #macro is left alone because
                    // isMacroExpression is already set.
                    if (!isMacroExpression && macros is not null && macros.TryGetValue(ident, out GmlMacro macro)) {
                        foreach (Token macroToken in YieldMacro(macro, identifierToken)) {
                            yield return macroToken;
                        }
                    } else {
                        yield return identifierToken;
                    }
                    precedingWhitespace.Clear();
                } else if (IsDigit(chFirst) || (chFirst == '.' && IsDigit(chSecond)) || (chFirst == '$' && IsHexChar(chSecond)) || (chFirst == '#' && IsHexChar(chSecond))) {
                    literalBuilder.Clear();
                    bool hasHexSpecified = false;
                    bool hasBinSpecified = false;
                    bool hasDecimal = false;
                    // The 0x and 0b prefixes, like the $ or # prefix below, stay in the value;
                    // only lowercase x and b are recognised.
                    if (chFirst == '0' && chSecond == 'x') {
                        hasHexSpecified = true;
                        literalBuilder.Append(TakeChar());
                        literalBuilder.Append(TakeChar());
                    } else if (chFirst == '0' && chSecond == 'b') {
                        hasBinSpecified = true;
                        literalBuilder.Append(TakeChar());
                        literalBuilder.Append(TakeChar());
                    } else if (chFirst == '$' || chFirst == '#') {
                        hasHexSpecified = true;
                        literalBuilder.Append(TakeChar());
                    }
                    // Not static because it sets hasDecimal. Underscores are accepted anywhere
                    // after the first character, so 1_000 gives "1_000". Only one '.' is taken, so
                    // 1.2.3 gives "1.2" followed by the number ".3". Hex and binary literals take
                    // no '.'.
                    TakeWhile(literalBuilder, bool (c) => {
                        if (c == '_') {
                            return true;
                        } else if (hasHexSpecified) {
                            return IsHexChar(c);
                        } else if (hasBinSpecified) {
                            return IsBinChar(c);
                        } else if (c == '.' && !hasDecimal) {
                            hasDecimal = true;
                            return true;
                        }
                        return IsDigit(c);
                    });
                    // The value is the raw text; no conversion happens here, so out-of-range
                    // literals are not detected at this stage.
                    yield return new Token(TokenType.Number, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, currentLine, ((startIndex - currentLineStartIndex) + 1), startIndex);
                    precedingWhitespace.Clear();
                } else {
                    // Candidates for the first character are sorted longest first, so the first
                    // match is the longest operator: for <<= the three-character entry wins over
                    // << and <.
                    if (Operators.Lookup(chFirst) is IReadOnlyList<Tuple<string, TokenType>> opEntries) {
                        Tuple<string, TokenType> op = null;
                        for (int i = 0; i < opEntries.Count; i++) {
                            Tuple<string, TokenType> entry = opEntries[i];
                            if (TakeIfNext(entry.Item1)) {
                                op = entry;
                                break;
                            }
                        }
                        if (op is not null) {
                            yield return new Token(op.Item2, op.Item1, precedingWhitespace.ToString(), resourceId, currentLine, ((startIndex - currentLineStartIndex) + 1), startIndex);
                            precedingWhitespace.Clear();
                            // #macro switches into macro-body mode and skips the brace bookkeeping
                            // below.
                            if (op.Item2 == TokenType.Macro) {
                                isMacroExpression = true;
                                continue;
                            }
                            // Inside an interpolation, plain braces move the innermost depth: in
                            // $"x{f({a:1})}y" the struct's '{' raises it to 1 and its '}' returns
                            // it to 0, so the next '}' is the template tail.
                            if (templateBraceDepths.Count > 0) {
                                if (op.Item2 == TokenType.LeftBrace || op.Item2 == TokenType.RightBrace) {
                                    templateBraceDepths.Push(templateBraceDepths.Pop() + (op.Item2 == TokenType.LeftBrace ? 1 : -1));
                                }
                            }
                            continue;
                        }
                    }

                    // When nothing matched, the run up to the next whitespace becomes one Error
                    // token with a GM1100 message, so @x+1 is the single error "@x+1".
                    literalBuilder.Clear();
                    TakeWhile(literalBuilder, static (x) => !IsWhiteSpace(x));
                    Token errorToken = new(
                        TokenType.Error,
                        literalBuilder.ToString(),
                        precedingWhitespace.ToString(),
                        resourceId,
                        currentLine,
                        ((startIndex - currentLineStartIndex) + 1),
                        startIndex
                    );
                    precedingWhitespace.Clear();
                    lintMessages.Add(LintType.Error, errorToken, "GM1100", "Unexpected token.");
                    yield return errorToken;
                }
            }
            // At the end of input, EndOfStream is yielded on every further request, so the
            // enumerator never finishes on its own.
            while (true) {
                yield return new Token(TokenType.EndOfStream, null, precedingWhitespace.ToString(), resourceId, currentLine, ((index - currentLineStartIndex) + 1), index);
                precedingWhitespace.Clear();
            }
        }

        /// <summary>
        /// Yields a macro's body tokens, expanding nested macros depth first. Every yielded token
        /// carries the outer use's position and macroReference, so diagnostics point at the use
        /// site; the index does not move meanwhile because the outer enumerator is suspended. It is
        /// only called when macros is not null.
        /// </summary>
        private IEnumerable<Token> YieldMacro(GmlMacro macro, Token macroReference, HashSet<string> seenMacros = null) {
            // Captured when this expansion begins; only the first yielded token gets it, and later
            // ones keep their body whitespace.
            string cachedPrecedingWhitespace = precedingWhitespace.ToString();
            precedingWhitespace.Clear();
            // Bodies of macros that name a built-in function are passed through without expanding
            // identifiers.
            bool expandSubmacros = !macro.NamesBuiltInFunction;
            foreach (Token token in macro.BodyTokens) {
                if (expandSubmacros && token.Type == TokenType.Identifier && macros.TryGetValue(token.Value, out GmlMacro subMacro)) {
                    // Tracks the macro names on the current expansion path; it is created on first
                    // need and seeded with the name used in the source.
                    if (seenMacros is null) {
                        seenMacros = new HashSet<string>() { macroReference.Value };
                    }
                    // A name already on the path means recursion: with A defined as B and B as A,
                    // expanding A adds B, then meets A again, reports the error and stops this
                    // body.
                    if (!seenMacros.Add(token.Value)) {
                        lintMessages.Add(LintType.Error, macroReference, "GM1100", $"Recursive reference to macro '{token.Value}'.");
                        break;
                    }
                    foreach (Token subMacroToken in YieldMacro(subMacro, macroReference, seenMacros)) {
                        yield return subMacroToken;
                    }
                    // Taking the name off after its expansion lets a body use the same macro twice
                    // side by side, as in B + B, without a false recursion error.
                    seenMacros.Remove(token.Value);
                    continue;
                }
                yield return new Token(token.Type, token.Value, cachedPrecedingWhitespace ?? token.Whitespace, resourceId, currentLine, ((index - currentLineStartIndex) + 1), index, macroReference);
                cachedPrecedingWhitespace = null;
            }
        }

        /// <summary>
        /// Moves whitespace into precedingWhitespace and normally returns true only at the end of
        /// input. With takeBackslash, used for macro bodies, it also returns true right after an
        /// unescaped newline. A backslash makes all following whitespace, newlines included, part
        /// of the body until the next other character, because lastBackslash is never reset within
        /// a call.
        /// </summary>
        private bool IgnoreWhitespace(bool takeBackslash = false) {
            bool lastBackslash = false;
            while (index < length) {
                char ch = PeekChar();
                // A comment after a continuation backslash is consumed by IgnoreComments inside
                // the condition and does not end the body.
                if (takeBackslash && ch == '\\') {
                    lastBackslash = true;
                } else if (lastBackslash && ch == '/' && IgnoreComments()) {
                    // comments can follow a line continuation
                    takeBackslash = false;
                } else if (!IsWhiteSpace(ch)) {
                    break;
                }

                precedingWhitespace.Append(TakeChar());
                // The ending newline stays in the buffer, so it becomes part of the
                // MacroTerminator's whitespace.
                if (takeBackslash && !lastBackslash && ch == '\n') {
                    return true;
                }
            }
            return index >= length;
        }

        private bool IgnoreComments() {
            switch (PeekChar()) {
                case '/': {
                        if (TakeIfNext("//")) {
                            precedingWhitespace.Append("//");
                            while (index < length && PeekChar() != '\n') {
                                precedingWhitespace.Append(TakeChar());
                            }
                            return true;
                        } else if (TakeIfNext("/*")) {
                            var endOfComment = false;
                            precedingWhitespace.Append("/*");
                            // Uses TakeChar so newlines inside the block keep line counts right;
                            // an unterminated block runs to the end of input without the closing
                            // marker.
                            while (index < length && !(endOfComment = TakeIfNext("*/"))) {
                                precedingWhitespace.Append(TakeChar());
                            }
                            if (endOfComment) {
                                precedingWhitespace.Append("*/");
                            }
                            return true;
                        }
                        break;
                    }
                case '#': {
                        if (TakeIfNext("#region")) {
                            precedingWhitespace.Append("#region");
                            while (index < length && PeekChar() != '\n') {
                                precedingWhitespace.Append(TakeChar());
                            }
                            return true;
                        } else if (TakeIfNext("#endregion")) {
                            precedingWhitespace.Append("#endregion");
                            while (index < length && PeekChar() != '\n') {
                                precedingWhitespace.Append(TakeChar());
                            }
                            return true;
                        }
                        break;
                    }
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Advances index directly, skipping TakeChar's line tracking, so value must not contain a
        /// newline; every caller passes newline-free text.
        /// </summary>
        private bool TakeIfNext(string value) {
            if (IsNext(value)) {
                index += value.Length;
                return true;
            }
            return false;
        }

        private bool TakeIfNext(char value) {
            if (PeekChar() == value) {
                _ = TakeChar();
                return true;
            }
            return false;
        }

        private bool IsNext(string value) {
            // Checks the bounds first so the span slice stays inside source; the comparison is
            // ordinal.
            if (index + value.Length > length) {
                return false;
            }
            return source.AsSpan(index, value.Length).SequenceEqual(value.AsSpan());
        }

        private void TakeWhile(StringBuilder builder, Func<char, bool> condition) {
            while (index < length) {
                if (!condition(PeekChar())) {
                    break;
                }
                _ = builder.Append(TakeChar());
            }
        }

        /// <summary>
        /// This is the only place the line counters advance: after a '\n', the line number rises
        /// and the next index becomes the line start. Callers check index &lt; length first, since
        /// past the end this still steps index and returns '\0'.
        /// </summary>
        private char TakeChar() {
            char result = PeekChar();
            index++;
            if (result == '\n') {
                currentLine++;
                currentLineStartIndex = index;
            }
            return result;
        }

        private char PeekChar(int offset) {
            // Returns '\0' past the end, which lets one-character lookahead at the last position
            // fail without bounds checks.
            offset += index;
            if (offset >= length) {
                return '\0';
            }
            return source[offset];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private char PeekChar() {
            if (index >= length) {
                return '\0';
            }
            return source[index];
        }


        #region IEnumerable
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
        #endregion // IEnumerable


        #region Operators
        /// <summary>
        /// OperatorDictionary is filled with collection-initializer syntax, which needs an Add
        /// method on a type that implements IEnumerable. '#macro' is listed as an operator; its 'm'
        /// is not a hex digit, so it skips the number path and is matched here.
        /// </summary>
        static Tokenizer() {
            Operators = new OperatorDictionary {
                // Punctuation & misc
                { ";", TokenType.Semicolon },
                { ",", TokenType.Comma },
                { ".", TokenType.Dot },
                { ":", TokenType.Colon },
                { "=", TokenType.Assign },
                { ":=", TokenType.Assign },
                { "(", TokenType.LeftParen },
                { ")", TokenType.RightParen },
                { "[", TokenType.LeftSquare },
                { "]", TokenType.RightSquare },
                { "{", TokenType.LeftBrace },
                { "}", TokenType.RightBrace },
                { "?", TokenType.Ternary },

                // Arithmetic
                { "+", TokenType.Add },
                { "-", TokenType.Subtract },
                { "*", TokenType.Multiply },
                { "/", TokenType.Divide },
                { "%", TokenType.Modulo },
                { "&", TokenType.BitAnd },
                { "|", TokenType.BitOr },
                { "~", TokenType.BitNot },
                { "^", TokenType.BitXor },
                { "<<", TokenType.BitLeftShift },
                { ">>", TokenType.BitRightShift },
                { "++", TokenType.Increment },
                { "--", TokenType.Decrement },
                { "??", TokenType.NullishCoalesce },

                // Compound Assignment
                { "+=", TokenType.AddAssign },
                { "-=", TokenType.SubAssign },
                { "*=", TokenType.MulAssign },
                { "/=", TokenType.DivAssign },
                { "%=", TokenType.ModAssign },
                { "&=", TokenType.BitAndAssign },
                { "|=", TokenType.BitOrAssign },
                { "^=", TokenType.BitXorAssign },
                { "<<=", TokenType.BitLeftShiftAssign },
                { ">>=", TokenType.BitRightShiftAssign },
                { "??=", TokenType.NullishCoalesceAssign },

                // Logical
                { "==", TokenType.EqualTo },
                { "!=", TokenType.NotEqualTo },
                { "<>", TokenType.NotEqualTo },
                { ">", TokenType.GreaterThan },
                { ">=", TokenType.GreaterThanOrEqual },
                { "<", TokenType.LesserThan },
                { "<=", TokenType.LesserThanOrEqual },
                { "!", TokenType.Not },
                { "&&", TokenType.ConditionalAnd },
                { "||", TokenType.ConditionalOr },
                { "^^", TokenType.ConditionalXor },

                // Array Accessors
                { "[|", TokenType.AccessorList },
                { "[?", TokenType.AccessorMap },
                { "[#", TokenType.AccessorGrid },
                { "[@", TokenType.AccessorArray },
                { "[$", TokenType.AccessorStruct },

                // Others
                { "::", TokenType.Scope },
                { "#macro", TokenType.Macro },
            };
            // Keyword lookup is case-sensitive, and several words alias symbol tokens: and matches
            // &&, while begin and end match the braces.
            Keywords = new Dictionary<string, TokenType> {
                { "true", TokenType.True },
                { "false", TokenType.False },
                { "var", TokenType.Var },
                { "globalvar", TokenType.GlobalVar },
                { "static", TokenType.Static },
                { "enum", TokenType.Enum },
                { "return", TokenType.Return },
                { "if", TokenType.If },
                { "else", TokenType.Else },
                { "for", TokenType.For },
                { "while", TokenType.While },
                { "repeat", TokenType.Repeat },
                { "do", TokenType.Do },
                { "until", TokenType.Until },
                { "with", TokenType.With },
                { "continue", TokenType.Continue },
                { "break", TokenType.Break },
                { "switch", TokenType.Switch },
                { "case", TokenType.Case },
                { "default", TokenType.Default },
                { "exit", TokenType.Exit },
                { "div", TokenType.Divide },
                { "mod", TokenType.Modulo },
                { "and", TokenType.ConditionalAnd },
                { "or", TokenType.ConditionalOr },
                { "xor", TokenType.BitXor },
                { "not", TokenType.Not },
                { "then", TokenType.Then },
                { "begin", TokenType.LeftBrace },
                { "end", TokenType.RightBrace },
                { "function", TokenType.Function },
                { "constructor", TokenType.Constructor },
                { "new", TokenType.New },
                { "delete", TokenType.Delete },
                { "try", TokenType.Try },
                { "catch", TokenType.Catch },
                { "finally", TokenType.Finally },
                { "throw", TokenType.Throw },
            };
        }

        /// <summary>
        /// Groups operators by first character, with each group kept sorted by descending length so
        /// a scan in Lookup order tries the longest candidate first; for '&lt;' the order is
        /// &lt;&lt;=, then the two-character forms, then &lt;.
        /// </summary>
        private sealed class OperatorDictionary : IEnumerable<object> {
            private readonly GenericComparer<Tuple<string, TokenType>> comparer;
            private readonly Dictionary<char, List<Tuple<string, TokenType>>> operatorDictionary;

            public OperatorDictionary() {
                this.comparer = new GenericComparer<Tuple<string, TokenType>>((a, b) => b.Item1.Length - a.Item1.Length);
                operatorDictionary = new Dictionary<char, List<Tuple<string, TokenType>>>();
            }

            public void Add(string op, TokenType type) {
                // op must be non-empty. The group is re-sorted after every addition; two entries
                // of equal length cannot both match at one position, so the unstable order among
                // them does not matter.
                if (!operatorDictionary.TryGetValue(op[0], out List<Tuple<string, TokenType>> entries)) {
                    entries = new List<Tuple<string, TokenType>>();
                    operatorDictionary.Add(op[0], entries);
                }
                entries.Add(Tuple.Create(op, type));
                entries.Sort(comparer);
            }

            /// <summary>
            /// Null means no operator starts with ch, which sends it to the error path.
            /// </summary>
            public IReadOnlyList<Tuple<string, TokenType>> Lookup(char ch) {
                if (operatorDictionary.TryGetValue(ch, out List<Tuple<string, TokenType>> entries)) {
                    return entries;
                }
                return null;
            }

            /// <summary>
            /// Exists only so the type qualifies for initializer syntax; enumerating it throws.
            /// </summary>
            public IEnumerator<object> GetEnumerator() {
                throw new InvalidOperationException();
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }
        }
        #endregion // Operators


        #region Keywords
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsKeyword(string ident) {
            return Keywords.ContainsKey(ident);
        }
        #endregion // Keywords


        /// <summary>
        /// Follows Unicode whitespace rules, so non-breaking and other Unicode spaces also separate
        /// tokens.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsWhiteSpace(char ch) {
            return char.IsWhiteSpace(ch);
        }

        /// <summary>
        /// ASCII-only, so an identifier containing a letter such as é is lexed as an error.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsLetter(char ch) {
            return char.IsAscii(ch) && char.IsLetter(ch);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsDigit(char ch) {
            return char.IsAscii(ch) && char.IsDigit(ch);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsLetterOrDigit(char ch) {
            return char.IsAscii(ch) && char.IsLetterOrDigit(ch);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsHexChar(char ch) {
            // The ASCII check excludes non-Latin digits that char.IsDigit accepts.
            return char.IsAscii(ch) && (char.IsDigit(ch) || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBinChar(char ch) => ch is '0' or '1';
    }
}
