using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Resources;

namespace DalroMex.Feather.GML.Lexer {
    /// <summary>
    /// Splits a string containing GML source code into a list of <see cref="Token"/>s, using
    /// common delimiters.
    /// </summary>
    /// <remarks>
    /// The algorithm is fast, greedy, and infallible (will not throw an exception under any
    /// circumstance).
    /// Tokenized strings may contain trailing quotes or be only partially complete; in addition,
    /// numeric values are unparsed.
    /// </remarks>
    public sealed class Tokenizer : IEnumerable<Token> {
        ///<summary>
        /// Maps operators into token types.
        /// </summary>
        private static readonly OperatorDictionary Operators;

        /// <summary>
        /// Maps keywords into token types.
        /// </summary>
        private static readonly Dictionary<string, TokenType> Keywords;

        /// <summary>
        /// The source GML code to be lexed.
        /// </summary>
        private readonly string source;
        
        /// <summary>
        /// The cached length of <see cref="source"/>.
        /// </summary>
        private readonly int length;

        /// <summary>
        /// The current read offset of the lexer into <see cref="source"/>.
        /// </summary>
        private int index;

        /// <summary>
        /// The current line being read by the lexer.
        /// </summary>
        private int currentLine;

        /// <summary>
        /// The offset into <see cref="source"/> at which the current line starts.
        /// </summary>
        private int currentLineStartIndex;

        /// <summary>
        /// An identifier for the resource that GML code is being read from.
        /// </summary>
        private readonly ResourceBase resourceId;

        /// <summary>
        /// A reference to the <see cref="LintMessageCollection"/> for the
        /// source resource.
        /// </summary>
        private readonly LintMessageCollection lintMessages;

        /// <summary>
        /// A buffer for any whitespace and comments encountered whilst lexing.
        /// </summary>
        private readonly StringBuilder precedingWhitespace;

        /// <summary>
        /// A buffer for any literal values encountered whilst lexing.
        /// </summary>
        private readonly StringBuilder literalBuilder;

        /// <summary>
        /// A catalogue of macro definitions to reference when a macro token is
        /// encountered.
        /// </summary>
        private readonly IReadOnlyDictionary<string, GmlMacro> macros;

        /// <summary>
        /// Gets whether the lexer is currently reading a macro expression.
        /// </summary>
        private bool isMacroExpression;

        /// <summary>
        /// Gets the current depth of template strings (i.e. 1 = template string, 2 = nested template string).
        /// </summary>
        private int inTemplateStringLevel;

        /// <summary>
        /// Initialises a new instance of the <see cref="Tokenizer"/> class
        /// with the specified source code.
        /// </summary>
        /// <param name="source">Source code for the lexer to read.</param>
        /// <param name="resourceId">An identifier for the code resource.</param>
        /// <param name="lintMessages">A reference to a list of lint messages for the
        /// specified resource.</param>
        /// <param name="macros">A catalogue of macro definitions to reference in the
        /// case of encountering a macro token.</param>
        public Tokenizer(string source, ResourceBase resourceId, LintMessageCollection lintMessages, IReadOnlyDictionary<string, GmlMacro> macros) {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.length = source.Length;
            this.resourceId = resourceId ?? throw new ArgumentNullException(nameof(resourceId));
            this.lintMessages = lintMessages ?? throw new ArgumentNullException(nameof(lintMessages));
            this.macros = macros;
            this.literalBuilder = new StringBuilder(64);
            this.precedingWhitespace = new StringBuilder(64);
            index = 0;
            currentLine = 1;
            currentLineStartIndex = 0;
            isMacroExpression = false;
            inTemplateStringLevel = 0;
        }

        #region Lexer
        /// <summary>
        /// Lexes the GML source into a stream of tokens.
        /// </summary>
        /// <returns>A sequence of tokens that split the source code.</returns>
        public IEnumerator<Token> GetEnumerator() {
            // Continue to lex while we havent reached the end of the string.
            while (index < length) {
                // Macros yield a terminator token at the end of the expression they replace, so
                // if we hit a newline we need to yield the terminator and continue the macro.
                if (isMacroExpression) {
                    // Inside a macro body a newline ends the expression unless it follows a
                    // backslash, which continues the macro onto the next line.
                    if (IgnoreWhitespace(true)) {
                        // The terminator carries the whitespace gathered up to and including the
                        // newline, but that buffer is not cleared here, so the next token repeats
                        // it as its own preceding whitespace.
                        yield return new Token(TokenType.MacroTerminator, null, precedingWhitespace.ToString(), resourceId, currentLine, index - currentLineStartIndex + 1, index);
                        isMacroExpression = false;
                        continue;
                    }
                }
                // Otherwise, ignore all the leading whitespace and comments.
                else if (IgnoreWhitespace()) {
                    // Only reached when whitespace runs to the end of the source, so the loop
                    // falls through to the end-of-stream tokens.
                    break;
                }
                // Comments are appended to the whitespace buffer, and the loop restarts so that
                // further whitespace and comments join the same buffer.
                if (IgnoreComments())
                    continue;

                // Store start position of the token so we can populate token location info later.
                int startLine = currentLine;
                int startIndex = index;

                // Peek the first two characters of the token.
                char tokenStart = PeekChar();
                char tokenStart2 = PeekChar(1);

                // A template string opens with `$"`; its text is lexed here rather than as a hex
                // number, because this branch is tested before the number branch.
                bool isTemplateStringStart = tokenStart == '$' && tokenStart2 == '"';
                // While inside a template string, a closing brace resumes the string text after an
                // embedded expression instead of becoming a RightBrace operator.
                bool isTemplateStringLiteral = tokenStart == '}' && inTemplateStringLevel > 0;

                // A lone single quote is not treated as a string opener; only `@'` starts a
                // single-quoted verbatim string.
                if (isTemplateStringStart || isTemplateStringLiteral || (tokenStart == '@' && tokenStart2 == '\'') || (tokenStart == '@' && tokenStart2 == '\"') || tokenStart == '\"') {
                    // Check for verbatim string.
                    bool escape = false;
                    // The verbatim flag must be taken before the quote so that the quote character
                    // read next is the real delimiter.
                    bool verbatimString = TakeIfNext('@');

                    // Check for template string.
                    bool isTemplateString = TakeIfNext('$') || inTemplateStringLevel > 0;
                    
                    // Take quote.
                    char quote = TakeChar();
                    
                    // For `@"` the token is a plain String and for `@'` a VerbatimString; either
                    // way escapes are off for the whole literal.
                    TokenType strTokenType;
                    if (verbatimString)
                        strTokenType = quote == '\"' ? TokenType.String : TokenType.VerbatimString;
                    else if (isTemplateString) {
                        // When a string part resumes after a `}`, the consumed brace closes one
                        // level of nesting before the text is read.
                        strTokenType = inTemplateStringLevel > 0 ? TokenType.String_TemplatePart : TokenType.String_TemplateStart;
                        if (quote == '}')
                            inTemplateStringLevel--;

                        // The delimiter becomes a double quote even when the part began at `}`, so
                        // the string still ends at the closing quote.
                        quote = '"';
                    }
                    else
                        strTokenType = TokenType.String;

                    // Read the string.
                    literalBuilder.Clear();
                    // The line start is saved because reading a multi-line string moves
                    // currentLineStartIndex; the column must be measured from the line the string
                    // began on.
                    int strInitialLineStartIdx = currentLineStartIndex;
                    bool unterminated = false;
                    while (true) {
                        // Make sure the source hasnt ended yet.
                        if (index >= length) {
                            // An unterminated string still yields its partial text, keeping the
                            // lexer from throwing on incomplete source.
                            Token tok = new Token(strTokenType, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, startLine, startIndex - strInitialLineStartIdx + 1, startIndex);
                            lintMessages.Add(LintType.Error, tok, "GM1100", "Unterminated string.");
                            precedingWhitespace.Clear();
                            yield return tok;
                            unterminated = true;
                            break;
                        }

                        // Take character.
                        char ch = TakeChar();

                        // Check for escape, or continuation of the string.
                        if ((ch == quote && !escape))
                            break;
                        else if (ch == '}' && !escape && isTemplateString) {
                            // A `}` inside template text closes a nesting level without ending the
                            // string, and the brace is kept in the literal.
                            inTemplateStringLevel --;
                        }
                        else if (ch == '{' && !escape && isTemplateString) {
                            // A `{` opens an embedded expression: the string part ends here, and
                            // lexing goes back to ordinary tokens until a matching `}` resumes the
                            // string.
                            inTemplateStringLevel ++;
                            break;
                        }

                        // Escape characters are kept in the literal; only the delimiter check
                        // looks at them.
                        literalBuilder.Append(ch);
                        // A backslash escapes only the next character, so `\\` followed by a quote
                        // still ends the string.
                        if (!verbatimString)
                            escape = !escape && ch is '\\'; // In verbatim strings there are no escape chars
                    }

                    // Push the string token.
                    if (!unterminated)
                        yield return new Token(strTokenType, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, startLine, startIndex - strInitialLineStartIdx + 1, startIndex);
                    // The terminator is emitted only once every nesting level has closed, after
                    // the final string part.
                    precedingWhitespace.Clear();
                    if (isTemplateString && inTemplateStringLevel <= 0)
                        yield return new Token(TokenType.TemplateStringTerminator, null, "", resourceId, startLine, startIndex - strInitialLineStartIdx + 1, startIndex);
                }
                // Ident or keyword
                else if (IsLetter(tokenStart) || tokenStart is '_') {
                    literalBuilder.Clear();
                    // Identifiers accept ASCII letters, digits and underscores only; other letters
                    // stop the identifier and start an Error token.
                    TakeWhile(literalBuilder, c => IsLetterOrDigit(c) || c is '_');

                    // Check if string is a literal or keyword.
                    string ident = literalBuilder.ToString();
                    // Keyword lookup is case sensitive, so `If` is an identifier while `if` is a
                    // keyword.
                    Token tk = new Token(Keywords.TryGetValue(ident, out TokenType type) ? type : TokenType.Ident, ident, precedingWhitespace.ToString(), resourceId, currentLine, startIndex - currentLineStartIndex + 1, startIndex);

                    // If we arent in the middle of expanding a macro, and the macro dictionary
                    // contains an entry for this identifier, perform macro expansion.
                    if (!isMacroExpression && macros != null && macros.TryGetValue(ident, out GmlMacro mac)) {
                        // An expansion replaces the identifier entirely; the tokens yielded carry
                        // tk as their macro reference, for location purposes.
                        foreach (Token macTk in YieldMacro(mac, tk)) {
                            yield return macTk;
                        }
                        // Identifiers inside a `#macro` body are not expanded, because
                        // isMacroExpression is set there.
                        continue;
                    }

                    yield return tk;
                    precedingWhitespace.Clear();
                }
                // Number
                else if (IsDigit(tokenStart) || tokenStart is '.' && IsDigit(tokenStart2) || tokenStart is '$' && IsHexChar(tokenStart2) || tokenStart is '#' && IsHexChar(tokenStart2)) {
                    literalBuilder.Clear();

                    bool hasHexSpecified = false;
                    bool hasBinSpecified = false;
                    bool hasDecimal = false;
                    // Only a lowercase `0x` or `0b` counts as a radix prefix; `0X` reads as the
                    // number 0 followed by an identifier.
                    if (tokenStart is '0' && tokenStart2 is 'x') {
                        hasHexSpecified = true;
                        literalBuilder.Append(TakeChar());
                        literalBuilder.Append(TakeChar());
                    }
                    else if (tokenStart is '0' && tokenStart2 is 'b') {
                        hasBinSpecified = true;
                        literalBuilder.Append(TakeChar());
                        literalBuilder.Append(TakeChar());
                    }
                    else if (tokenStart is '$' or '#') {
                        // `$` and `#` prefixes mean hex, for example `#FF00FF` or `$1A`.
                        hasHexSpecified = true;
                        literalBuilder.Append(TakeChar());
                    }

                    // Underscores are accepted as digit separators in every radix, for example
                    // `1_000`.
                    Func<char, bool> isValidCharFunc = (ch) => {
                        if (ch is '_')
                            return true;
                        
                        if (hasHexSpecified)
                            return IsHexChar(ch);
                        else if (hasBinSpecified)
                            return IsBinChar(ch);
                        
                        // Only the first dot belongs to a decimal number, so `1.2.3` lexes as
                        // `1.2` followed by `.3`.
                        if (ch is '.' && !hasDecimal) {
                            hasDecimal = true;
                            return true;
                        }

                        return IsDigit(ch);
                    };
                    TakeWhile(literalBuilder, isValidCharFunc);
                    yield return new Token(TokenType.Number, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, currentLine, startIndex - currentLineStartIndex + 1, startIndex);
                    precedingWhitespace.Clear();
                }
                // Operator
                else if (Operators.Lookup(tokenStart) is { } existing && existing.FirstOrDefault(x => TakeIfNext(x.Item1)) is { } tuple) {
                    yield return new Token(tuple.Item2, tuple.Item1, precedingWhitespace.ToString(), resourceId, currentLine, startIndex - currentLineStartIndex + 1, startIndex);
                    precedingWhitespace.Clear();

                    // If we hit a macro operator, prepare the state machine to lex the
                    // macro expression.
                    if (tuple.Item2 is TokenType.Macro)
                        isMacroExpression = true;
                }
                // Unknown
                else {
                    // Take everything up until the next whitespace
                    literalBuilder.Clear();
                    // Unknown input is consumed up to the next whitespace, so one error covers the
                    // whole run and the lexer always makes progress.
                    TakeWhile(literalBuilder, x => !IsWhiteSpace(x));
                    Token unknownTok = new Token(TokenType.Error, literalBuilder.ToString(), precedingWhitespace.ToString(), resourceId, currentLine, startIndex - currentLineStartIndex + 1, startIndex);
                    precedingWhitespace.Clear();
                    lintMessages.Add(LintType.Error, unknownTok, "GM1100", "Unexpected token.");
                    yield return unknownTok;
                }
            }

            // end of file (infinitely will return EOF after the source is exhausted)
            while (true) {
                // The end-of-stream token repeats forever; consumers must stop reading at the
                // first one.
                yield return new Token(TokenType.EndOfStream, null, precedingWhitespace.ToString(), resourceId, currentLine, index - currentLineStartIndex + 1, index);
                precedingWhitespace.Clear();
            }
            // ReSharper disable once IteratorNeverReturns
        }

        /// <summary>
        /// Returns an enumerable of tokens that reference a macro expansion, instead
        /// of the macro body.
        /// </summary>
        /// <param name="macro">The macro to yield the expansion for.</param>
        /// <param name="macroReference">The reference to the macro.</param>
        /// <param name="seenMacros">A collection of macros seen in a higher scope.</param>
        /// <returns>A sequence of tokens comprising an expanded macro.</returns>
        private IEnumerable<Token> YieldMacro(GmlMacro macro, Token macroReference, HashSet<string> seenMacros = null) {
            // Only the first expanded token keeps the whitespace before the macro reference; later
            // ones keep the whitespace from the macro body.
            string cachedPrecedingWhitespace = precedingWhitespace.ToString();
            precedingWhitespace.Clear();
            foreach (Token token in macro.BodyTokens) {
                // The body is looked up in the macro dictionary without a null check, so any
                // expansion needs macros to be non-null; the caller ensures this.
                if (token.Type is TokenType.Ident && macros.TryGetValue(token.Value, out GmlMacro embeddedMacro)) {
                    // The set starts with the outer macro's name, so a macro that refers to itself
                    // is reported right away.
                    seenMacros ??= new HashSet<string> { macroReference.Value };

                    // Bail out if we encounter a reference to a macro we've seen before.
                    if (!seenMacros.Add(token.Value)) {
                        // On recursion the rest of this macro body is dropped after the error is
                        // reported.
                        lintMessages.Add(LintType.Error, macroReference, "GM1100", $"Recursive reference to macro '{token.Value}'.");
                        break;
                    }

                    foreach (Token embeddedToken in YieldMacro(embeddedMacro, macroReference, seenMacros))
                        yield return embeddedToken;
                    
                    // The name is removed on the way back up, so a macro used twice side by side
                    // is not mistaken for recursion.
                    seenMacros.Remove(token.Value);
                }
                else {
                    // Expanded tokens take their position from the current lexer offset at the
                    // reference, not from where they appear in the macro definition.
                    yield return new Token(token.Type, token.Value, cachedPrecedingWhitespace ?? token.Whitespace, resourceId, currentLine, index - currentLineStartIndex + 1, index, macroReference);
                    cachedPrecedingWhitespace = null;
                }
            }
        }

        /// <summary>
        /// Advances the lexer until the next non-whitespace character.
        /// </summary>
        /// <param name="takeBackslash">True if an escaped newline (preceded with a backslash) should be treated as a whitespace character.</param>
        /// <returns>True if we encounter a newline, otherwise false.</returns>
        private bool IgnoreWhitespace(bool takeBackslash = false) {
            // Once a backslash is seen it stays set for the rest of this call, so no later newline
            // ends the macro.
            bool maybeBackslash = false;
            
            // Skip until we hit a non-whitespace character.
            while (index < length) {
                char ch = PeekChar();

                // Take backslashes.
                if (takeBackslash && ch is '\\')
                    maybeBackslash = true;
                // Push comments through a backslash.
                else if (maybeBackslash && ch is '/' && IgnoreComments())
                    takeBackslash = false;
                // Stop taking whitespace.
                else if (!IsWhiteSpace(ch))
                    break;
                
                // Take whitespace.
                precedingWhitespace.Append(TakeChar());

                // ReSharper disable once InvertIf
                if (takeBackslash && !maybeBackslash && ch is '\n')
                    return true;
            }
            // Reaching the end counts as a newline, so a macro at the end of the file still gets
            // its terminator.
            return index >= length;
        }

        /// <summary>
        /// Advances the lexer through any comments until we encounter a non-comment.
        /// </summary>
        /// <returns>True if any comments were ignored, otherwise false.</returns>
        private bool IgnoreComments() {
            // Returns false for a lone `/` or `#`, which then fall through to operator lookup.
            char ch = PeekChar();
            
            // Single-line comment.
            if (ch is '/') {
                // The comment stops before the newline, which is left for the whitespace handling,
                // so macro line endings are still detected.
                if (TakeIfNext("//")) {
                    precedingWhitespace.Append("//");
                    while (index < length && PeekChar() != '\n') {
                        precedingWhitespace.Append(TakeChar());
                    }

                    return true;
                }

                if (TakeIfNext("/*")) {
                    bool closingFound = false;
                    precedingWhitespace.Append("/*");
                    // An unclosed block comment runs to the end of the source without any error.
                    while (index < length && !(closingFound = TakeIfNext("*/"))) {
                        precedingWhitespace.Append(TakeChar());
                    }

                    if (closingFound)
                        precedingWhitespace.Append("*/");
                    
                    return true;
                }
            }
            else if (ch is '#') {
                // Region markers are treated as comments; they are checked before `#macro` and hex
                // numbers starting with `#` are considered.
                if (TakeIfNext("#region")) {
                    precedingWhitespace.Append("#region");
                    while (index < length && PeekChar() != '\n') {
                        precedingWhitespace.Append(TakeChar());
                    }

                    return true;
                }
                if (TakeIfNext("#endregion")) {
                    precedingWhitespace.Append("#endregion");
                    while (index < length && PeekChar() != '\n') {
                        precedingWhitespace.Append(TakeChar());
                    }

                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Advances the lexer if the next sequence of characters matches the specified string.
        /// </summary>
        /// <param name="value">String to peek and compare.</param>
        /// <returns>True if the string is next into the source, otherwise false.</returns>
        private bool TakeIfNext(string value) {
            if (!IsNext(value))
                return false;
            
            index += value.Length;
            return true;
        }

        /// <summary>
        /// Advances the lexer if the next sequence of characters matches the specified char.
        /// </summary>
        /// <param name="value">Char to peek and compare.</param>
        /// <returns>True if the char is next into the source, otherwise false.</returns>
        private bool TakeIfNext(char value) {
            if (PeekChar() != value)
                return false;
            
            TakeChar();
            return true;
        }

        /// <summary>
        /// Returns a value indicating whether a string occurs next in the source.
        /// </summary>
        /// <param name="value">String to peek for.</param>
        private bool IsNext(string value) {
            // Checking the length first prevents AsSpan from going out of range near the end of
            // the source.
            if (index + value.Length > length)
                return false;

            return source.AsSpan(index, value.Length).SequenceEqual(value);
        }

        /// <summary>
        /// Passes each character in the source to the specified condition function, until
        /// the character no longer meets the condition function.
        /// </summary>
        /// <param name="builder">String builder to append to.</param>
        /// <param name="condition">Condition to check characters against.</param>
        private void TakeWhile(StringBuilder builder, Func<char, bool> condition) {
            // Scan the source while we havent yet buffered enough chars to form a token.
            while (index < length) {
                if (!condition(PeekChar()))
                    break;
                builder.Append(TakeChar());
            }
        }

        /// <summary>
        /// Advances the lexer one character and returns the new character.
        /// </summary>
        private char TakeChar() {
            // Past the end this returns the null character yet still moves the index forward;
            // callers check the index against the length first.
            char ch = PeekChar();
            index++;
            if (ch is '\n') {
                currentLine++;
                // Every column is worked out as index minus this value plus 1, counted from 1.
                currentLineStartIndex = index;
            }

            return ch;
        }

        /// <summary>
        /// Peeks the next character in the source.
        /// </summary>
        /// <param name="offset">An offset from the current index of the lexer.</param>
        private char PeekChar(int offset) {
            offset += index;
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (offset >= length)
                return '\0';
            return source[offset];
        }

        /// <summary>
        /// Peeks the next character in the source.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private char PeekChar() {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (index >= length)
                return '\0';
            return source[index];
        }
        #endregion
        
        /// <summary>
        /// A dictionary of operators, providing fast lookups using a two-layered approach.
        /// </summary>
        private sealed class OperatorDictionary :
            IEnumerable<object> { // Required for collection initialiser to work
            
            /// <summary>
            /// An object performing sorting tasks for this dictionary.
            /// </summary>
            private readonly GenericComparer<Tuple<string, TokenType>> comparer;
            
            /// <summary>
            /// A two-layered dictionary of strings that can be efficiently checked
            /// character by character.
            /// </summary>
            private readonly Dictionary<char, List<Tuple<string, TokenType>>> operatorDictionary;
            
            /// <summary>
            /// Initialises a new instance of the <see cref="OperatorDictionary"/> class.
            /// </summary>
            public OperatorDictionary() {
                // Orders longer operators first; for example `>>=` (3) comes before `>>` (2) and
                // `>` (1).
                comparer = new GenericComparer<Tuple<string, TokenType>>((a, b) => b.Item1.Length - a.Item1.Length);
                operatorDictionary = new Dictionary<char, List<Tuple<string, TokenType>>>();
            }

            /// <summary>
            /// Adds the specified operator to the dictionary.
            /// </summary>
            /// <param name="op">The string representation of the operator.</param>
            /// <param name="type">The token type to associate with the operator.</param>
            public void Add(string op, TokenType type) {
                if (!operatorDictionary.TryGetValue(op[0], out List<Tuple<string, TokenType>> list)) {
                    list = new List<Tuple<string, TokenType>>();
                    operatorDictionary.Add(op[0], list);
                }
                list.Add(new Tuple<string, TokenType>(op, type));
                // Re-sorting after each add keeps the longest-first order true at all times.
                list.Sort(comparer);
            }

            /// <summary>
            /// Returns a list of operators that start with the specified character.
            /// </summary>
            /// <param name="ch">The character to return a list of operators for.</param>
            /// <returns>A list of operators and their token type if at least one operator
            /// starts with the specified character, otherwise null.</returns>
            public IReadOnlyList<Tuple<string, TokenType>> Lookup(char ch) {
                if (operatorDictionary.TryGetValue(ch, out List<Tuple<string, TokenType>> list))
                    return list;
                return null;
            }

            /// <summary>
            /// Enumerates over the values in the dictionary.
            /// </summary>
            /// <remarks>
            /// This method is required for the collection initialiser on the
            /// <see cref="Operators"/> static stored in the <see cref="Tokenizer"/>
            /// class to work. It is not implemented for this dictionary.
            /// </remarks>
            /// <exception cref="InvalidOperationException">The method is always
            /// thrown.</exception>
            public IEnumerator<object> GetEnumerator() {
                // Enumeration is not supported; the type implements IEnumerable only so that
                // collection initialiser syntax compiles.
                throw new InvalidOperationException();
            }

            /// <inheritdoc />
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }
        }

        /// <inheritdoc />
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        #region Static

        /// <summary>
        /// Queries if the specified identifier is a keyword.
        /// </summary>
        /// <param name="ident">The identifier to query.</param>
        /// <returns>True if the identifier is a keyword, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsKeyword(string ident) {
            return Keywords.ContainsKey(ident);
        }

        /// <summary>
        /// Returns a value indicating whether a character is whitespace.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is whitespace, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsWhiteSpace(char ch) {
            return char.IsWhiteSpace(ch);
        }

        /// <summary>
        /// Returns a value indicating whether a character is a letter.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is a letter, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsLetter(char ch) {
            // Restricting to ASCII keeps non-ASCII letters out of identifiers.
            return char.IsAscii(ch) && char.IsLetter(ch); //Reference: https://www.ascii-code.com/
        }

        /// <summary>
        /// Returns a value indicating whether a character is a number.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is a number, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsDigit(char ch) {
            return char.IsAscii(ch) && char.IsDigit(ch); //ASCII range is 0 to 127
        }

        /// <summary>
        /// Returns a value indicating whether a character is a number or letter.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is a number or letter, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsLetterOrDigit(char ch) {
            return char.IsAscii(ch) && char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// Returns a value indicating whether a character is a hex digit.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is a hex digit, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsHexChar(char ch) {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (char.IsAscii(ch))
                return char.IsDigit(ch) || ch is >= 'a' and <= 'f' || ch is >= 'A' and <= 'F';
            return false;
        }

        /// <summary>
        /// Returns a value indicating whether a character is a bin digit.
        /// </summary>
        /// <param name="ch">The character to query.</param>
        /// <returns>True if the character is a bin digit, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsBinChar(char ch) {
            return ch is '0' or '1';
        }

        /// <summary>
        /// Static initialiser.
        /// </summary>
        static Tokenizer() {
            // Create operator dictionary and tokens for operator lookups. This
            // is a two-layer dictionary, so a lookup using the first character
            // of an operator returns an array of all operators that begin with
            // that character.
            Operators = new OperatorDictionary {
                { ";",  TokenType.Semicolon },
                { ",",  TokenType.Comma     },
                { ".",  TokenType.Dot       },
                { ":",  TokenType.Colon     },
                // Both math set (=) and comparison (==) on single equal sign depending on context.
                { "=",  TokenType.Assign    },
                { ":=", TokenType.Assign    },
                
                { "(",  TokenType.LeftParen },
                { ")",  TokenType.RightParen},
                { "[",  TokenType.LeftSquare},
                { "]",  TokenType.RightSquare},
                { "{",  TokenType.LeftBrace },
                { "}",  TokenType.RightBrace},

                { "?",  TokenType.Ternary   },

                // Math
                { "+",  TokenType.Add       },
                { "-",  TokenType.Subtract  },
                { "*",  TokenType.Multiply  },
                { "/",  TokenType.Divide    },
                { "%",  TokenType.Modulo    },

                // Bitwise
                { "&",  TokenType.BitAnd    },
                { "|",  TokenType.BitOr     },
                { "~",  TokenType.BitNot    },
                { "^",  TokenType.BitXor    },
                { "<<", TokenType.BitLeftShift },
                { ">>", TokenType.BitRightShift },

                // Compound increments
                { "++", TokenType.Increment },
                { "--", TokenType.Decrement },
                { "??", TokenType.NullishCoalesce },

                // Compound assignments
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

                // Comparison operators
                { "==", TokenType.EqualTo },
                { "!=", TokenType.NotEqualTo },
                { "<>", TokenType.NotEqualTo },
                { ">",  TokenType.GreaterThan },
                { ">=", TokenType.GreaterThanOrEqual },
                { "<",  TokenType.LesserThan },
                { "<=", TokenType.LesserThanOrEqual },
                { "!",  TokenType.Not },
                
                // Conditional operators
                { "&&", TokenType.ConditionalAnd },
                { "||", TokenType.ConditionalOr },
                { "^^", TokenType.ConditionalXor },

                // Accessors
                { "[|", TokenType.AccessorList },
                { "[?", TokenType.AccessorMap },
                { "[#", TokenType.AccessorGrid },
                { "[@", TokenType.AccessorArray },
                { "[$", TokenType.AccessorStruct },
                { "::", TokenType.Scope },

                // Macros
                { "#macro", TokenType.Macro }
            };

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
                // Turned to brace / tokens translated
                { "begin", TokenType.LeftBrace },
                { "end", TokenType.RightBrace },

                { "function", TokenType.Function },
                { "constructor", TokenType.Constructor },
                { "new", TokenType.New },

                // Structured exceptions.
                { "delete", TokenType.Delete },
                { "try", TokenType.Try },
                { "catch", TokenType.Catch },
                { "finally", TokenType.Finally },
                { "throw", TokenType.Throw }
            };
        }
        #endregion
    }
}
