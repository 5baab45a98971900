using System;
using System.Text;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Utility
{
    public static class JsDocParser
    {
        /// <summary>
        /// Both arguments are required. The project is only used to resolve {type} text into
        /// composite types.
        /// </summary>
        public static JsDoc Parse(string content, FeatherProject project)
        {
            if (content is null) {
                throw new ArgumentNullException(nameof(content));
            }
            if (project is null) {
                throw new ArgumentNullException(nameof(project));
            }

            ExtractDocComments(content, out var commentStyle, out var docComments, out var preamble, out var postamble);
            // WhitespaceSource keeps the whole input unchanged. Preamble and Postamble hold the
            // text before the first doc comment and the text after the last one.
            JsDoc jsDoc = new() {
                WhitespaceSource = content,
                CommentStyle = commentStyle,
                Preamble = preamble,
                Postamble = postamble
            };

            // The cursor and limit span the joined doc-comment text, not the original content.
            // ParseDirective reads from i and leaves it just past whatever it consumed.
            int i = 0;
            int limit = docComments.Length;
            while (i < limit) {
                ParseDirective(jsDoc, docComments, ref i, limit, project);
            }
            return jsDoc;
        }

        public static bool IsVariableIgnored (string content)
        {
            return content.Contains("@ignore");
        }

        /// <summary>
        /// None stands for any tag name that TakeDirective does not recognise; the text after such
        /// a tag is read and dropped.
        /// </summary>
        private enum Directive
        {
            None,
            Description,
            Parameter,
            Return,
            Pure,
            Ignore,
            Deprecated,
            Context,
            Url
        }

        /// <summary>
        /// Either line-break character ends a single-line comment, so both \r\n and a bare \n work.
        /// </summary>
        private static readonly char[] NewLineChars = new char[] { '\r', '\n' };

        private static void ExtractDocComments(string content, out JsDocCommentStyle commentStyle, out string docComments, out string preamble, out string postamble)
        {
            int contentLength = content.Length;
            // Empty input returns at once with every string empty and the single-line style.
            if (contentLength == 0) {
                commentStyle = JsDocCommentStyle.SingleLine;
                docComments = string.Empty;
                preamble = string.Empty;
                postamble = string.Empty;
                return;
            }

            // -1 means no doc comment has been seen yet. preambleEnd is set once, at the first doc
            // comment, while postambleStart moves to the end of each doc comment found.
            int preambleEnd = -1;
            int postambleStart = -1;
            // Stays None only if no comment of either kind appears. Otherwise every comment, doc
            // or not, sets the style, so the last one found decides it.
            commentStyle = JsDocCommentStyle.None;

            StringBuilder docCommentBuilder = new(128);
            // Each pass jumps to the next '/' after the cursor; a '/' not followed by '/' or '*'
            // is skipped.
            for (int i = content.IndexOf('/'); i != -1 && i + 1 < contentLength; i = content.IndexOf('/', i + 1)) {
                char chr = content[i + 1];
                bool isMultiline;
                if (chr == '/') {
                    isMultiline = false;
                } else if (chr == '*') {
                    isMultiline = true;
                } else {
                    continue; // Not a comment
                }
                i++;

                bool isTripleSlash = i + 1 < contentLength && content[i + 1] == chr;
                i++;
                if (isTripleSlash) {
                    if (preambleEnd == -1) {
                        preambleEnd = i - 2;
                    }
                    i++;
                }
                // A delimiter at the very end of the content leaves no body to read.
                if (i >= contentLength) {
                    break;
                }

                if (isMultiline) {
                    commentStyle = JsDocCommentStyle.MultiLine;

                    int startIndex = i;
                    // An unclosed block runs to the end of the content and stops the scan.
                    i = content.IndexOf("*/", i, StringComparison.Ordinal);
                    int comment_End = i == -1 ? contentLength : i;
                    if (isTripleSlash) {
                        docCommentBuilder.AppendLine(content.Substring(startIndex, comment_End - startIndex));
                        postambleStart = comment_End;
                    }
                    if (i == -1) {
                        break;
                    }
                    i = comment_End;
                } else { // Single-line comment
                    commentStyle = JsDocCommentStyle.SingleLine;
                    
                    int startIndex = i;
                    // Continuing the trace, the line break is at 12. " @param x" plus a newline is
                    // appended and postambleStart becomes 12, which gives an empty preamble and
                    // the postamble "\nfoo".
                    i = content.IndexOfAny(NewLineChars, i);
                    int lineBreakIndex = i == -1 ? contentLength : i;
                    if (isTripleSlash) {
                        docCommentBuilder.AppendLine(content.Substring(startIndex, lineBreakIndex - startIndex));
                        postambleStart = lineBreakIndex;
                    }
                    if (i == -1) {
                        break;
                    }
                    i = lineBreakIndex;
                }
            }
            
            docComments = docCommentBuilder.ToString();
            preamble = preambleEnd != -1 ? content.Substring(0, preambleEnd) : string.Empty;
            postamble = postambleStart != -1 ? content.Substring(postambleStart, content.Length - postambleStart) : string.Empty;

            // When no doc comment was found, the whole input is kept as preamble.
            if (preambleEnd == -1 && postambleStart == -1 && docComments.Length == 0) {
                preamble = content;
            }
        }

        private static void ParseDirective(JsDoc jsDoc, string content, ref int i, int limit, FeatherProject project)
        {
            // Separators before the tag are skipped first, including line breaks left over from
            // the previous read.
            Skip(content, ref i, limit);
            Directive directive = TakeDirective(content, ref i, limit);
            switch (directive) {
                case Directive.Description:
                    // Repeated description runs accumulate, joined by a single space.
                    if (!string.IsNullOrEmpty(jsDoc.Description)) {
                        jsDoc.Description += ' ';
                    }
                    jsDoc.Description += TakeDescription(content, ref i, limit, jsDoc.CommentStyle);
                    break;
                case Directive.Parameter:
                    // Example: "@param {Real} x The x" gives the type text Real, the name x and
                    // the description The x. If the type text does not parse, the parameter falls
                    // back to ArgumentIdentity and keeps the raw text in MalformedTypeName.
                    string parType = TakeType(content, ref i, limit);
                    bool isCompositeType = TryParseCompositeType(parType, project, out GmlCompositeType compositeType);
                    TakeName(content, ref i, limit, out string parName, out bool isParOptional);
                    string parDesc = TakeDescription(content, ref i, limit, jsDoc.CommentStyle);
                    jsDoc.Parameters.Add(new JsDocType {
                        Type = isCompositeType ? compositeType : GmlType.ArgumentIdentity,
                        MalformedTypeName = isCompositeType ? null : parType,
                        Name = parName,
                        Description = parDesc,
                        IsOptional = isParOptional,
                    });
                    break;
                case Directive.Return:
                    string retType = TakeType(content, ref i, limit);
                    // Same steps as a parameter, but with no name and Undefined as the fallback
                    // type.
                    bool isRetComposite = TryParseCompositeType(retType, project, out GmlCompositeType retTypeComposite);
                    string retDesc = TakeDescription(content, ref i, limit, jsDoc.CommentStyle);
                    jsDoc.ReturnType = new JsDocType {
                        Type = isRetComposite ? retTypeComposite : GmlType.Undefined,
                        MalformedTypeName = isRetComposite ? null : retType,
                        Name = "",
                        Description = retDesc
                    };
                    break;
                case Directive.Url:
                    string url = TakeDescription(content, ref i, limit, jsDoc.CommentStyle);
                    jsDoc.Url = url;
                    break;
                // These flag tags consume nothing after the tag name. In "@pure Adds two", the
                // next call sees no @ and reads "Adds two" as description.
                case Directive.Pure:
                    jsDoc.Pure = true;
                    break;
                case Directive.Ignore:
                    jsDoc.Ignore = true;
                    break;
                case Directive.Deprecated:
                    jsDoc.Deprecated = true;
                    break;
                case Directive.Context:
                    jsDoc.Context = TakeDescription(content, ref i, limit, jsDoc.CommentStyle).Trim();
                    break;
                // An unknown tag's text is consumed up to the next @ at the start of a line, and
                // then discarded.
                case Directive.None:
                    TakeDescription(content, ref i, limit, jsDoc.CommentStyle);
                    break;
            }
        }

        private static Directive TakeDirective(string content, ref int i, int limit)
        {
            // Text that does not start with @ is read as description.
            if (!NextChar(content, i, limit, '@')) {
                return Directive.Description;
            }
            i++; // skip @
            // The name ends at the first separator and is matched case-sensitively, so @Param
            // falls through to None.
            string name = Take(content, ref i, limit);
            
            switch (name) {
                case "description":
                case "desc":
                    return Directive.Description;
                
                case "parameter":
                case "param":
                case "arg":
                case "argument":
                    return Directive.Parameter;
                
                case "returns":
                case "return":
                    return Directive.Return;

                case "pure":
                    return Directive.Pure;

                case "ignore":
                    return Directive.Ignore;

                case "deprecated":
                    return Directive.Deprecated;

                case "self":
                case "context":
                    return Directive.Context;

                case "url":
                    return Directive.Url;

                default:
                    return Directive.None;
            }
        }

        /// <summary>
        /// Reads a {type} after optional separators. Without a brace it returns Any*, which
        /// TryParseCompositeType then resolves like any written type.
        /// </summary>
        private static string TakeType(string content, ref int i, int limit)
        {
            Skip(content, ref i, limit);
            if (!NextChar(content, i, limit, '{')) {
                return "Any*";
            }
            i++; // skip {
            // Everything up to the closing brace, spaces included, is the type text; with no
            // closing brace it runs to the end of the text.
            string type = Take(content, ref i, limit, (x) => x == '}');
            if (NextChar(content, i, limit, '}')) {
                i++; // skip }
            }
            return type;
        }

        /// <summary>
        /// Both [x] and x* mark a parameter optional. Reading the name stops at ], at *, or at any
        /// separator.
        /// </summary>
        private static void TakeName(string content, ref int i, int limit, out string name, out bool optional)
        {
            Skip(content, ref i, limit);
            optional = NextChar(content, i, limit, '[');
            if (optional) {
                i++; // skip [
            }
            name = Take(content, ref i, limit, x => x == ']' || x == '*' || IsWhitespaceOrSymbol(x));
            // Only one ] or * is consumed. For "[x = 5]" the name stops at the space and stays
            // optional from the [, and " = 5]" is left for the description.
            if (NextChar(content, i, limit, ']') || NextChar(content, i, limit, '*')) {
                i++; // skip ] or *
                optional = true;
            }
        }

        private static string TakeDescription(string content, ref int i, int limit, JsDocCommentStyle commentStyle)
        {
            // Descriptions in JsDoc can be multiline. Track whether the previous line ended with a line break,
            // so the next line is appended on a new line; otherwise parts are joined with a space.
            StringBuilder builder = new(64);
            bool prevLineEnded = false;
            
            while (i < limit) {
                // Skip whitespace between this and previous junk
                Skip(content, ref i, limit, x => IsWhitespaceOrSymbol(x) && x != '*');
                // In block comments a line may begin with one or more asterisks and then spaces or
                // tabs, all of which are stripped. In single-line style the skip above stops at *,
                // so a leading * stays in the text.
                if (commentStyle == JsDocCommentStyle.MultiLine) {
                    // Skip any asterisks found. They could be written as ** for some reason
                    Skip(content, ref i, limit, x => x == '*');
                    Skip(content, ref i, limit, x => x == '\t' || x == ' ');
                }

                // Stop if another directive found
                if (NextChar(content, i, limit, '@')) {
                    // An @ ends the description only when it starts a line's text. An @ later in a
                    // line stays part of that line, as in "see a@b".
                    break;
                }

                // Skip escape character if present
                if (NextChar(content, i, limit, '\\')) {
                    // The character after a backslash is kept as text, so \@name is read as @name
                    // instead of starting a new tag.
                    i++;
                }

                // Append single consecutive line
                string line = Take(content, ref i, limit, c => c == '\n' || c == '\r').Trim();
                // AppendLine uses Environment.NewLine, so a description written on two comment
                // lines, First and Second, comes out as First, a newline, then Second.
                if (prevLineEnded) {
                    prevLineEnded = false;
                    builder.AppendLine();
                } else if (builder.Length > 0) {
                    // Parts after the first are joined with a single space.
                    builder.Append(' ');
                }
                builder.Append(line);

                // Find the next line break
                int lineBreaks = 0;
                // Runs at most once. It consumes one \n, or one \r with an optional following \n,
                // or one space or tab; otherwise it consumes nothing.
                while (i < limit) {
                    if (NextChar(content, i, limit, '\n')) {
                        i++;
                        lineBreaks++;
                        break;
                    }
                    if (NextChar(content, i, limit, '\r')) {
                        i++;
                        lineBreaks++;

                        if (NextChar(content, i, limit, '\n')) {
                            i++;
                        }
                        break;
                    }
                    if (NextChar(content, i, limit, ' ') || NextChar(content, i, limit, '\t')) {
                        i++;
                        break;
                    }
                    break;
                }

                // Remember that the line ended so the next one starts on a new line.
                if (lineBreaks > 0) {
                    prevLineEnded = true;
                }
            }

            return builder.ToString().TrimEnd();
        }
        
        /// <summary>
        /// True for anything that is not a letter, a digit or one of _ . $ @ { } ( ) [ ] ` # - &lt;
        /// &gt;. So spaces, line breaks, =, commas, colons and * all act as separators, while words
        /// like obj.x or -1 stay whole.
        /// </summary>
        private static bool IsWhitespaceOrSymbol(char chr)
        {
            return !char.IsLetterOrDigit(chr) && chr != '_' && chr != '.' && chr != '$' && chr != '@' && chr != '{' && chr != '}' && chr != '(' && chr != ')' && chr != '[' && chr != ']' && chr != '`' && chr != '#' && chr != '-' && chr != '<' && chr != '>';
        }

        /// <summary>
        /// Bounds-checked peek that returns false at or past limit.
        /// </summary>
        private static bool NextChar(string content, int i, int limit, char expect)
        {
            return i < limit && content[i] == expect;
        }

        /// <summary>
        /// Advances while the predicate holds, over separators by default, and stops at limit.
        /// </summary>
        private static void Skip(string content, ref int i, int limit, Predicate<char> pWhile = null)
        {
            pWhile ??= IsWhitespaceOrSymbol;
            while (i < limit && pWhile(content[i])) {
                i++;
            }
        }

        /// <summary>
        /// Returns the text from i up to the first character that matches the predicate, leaving i
        /// on that character. With no match it returns the rest of the string, which equals the
        /// text up to limit because Parse sets limit to the full length.
        /// </summary>
        private static string Take(string content, ref int i, int limit, Predicate<char> pUntil = null)
        {
            pUntil ??= IsWhitespaceOrSymbol;
            int start = i;
            while (i < limit) {
                if (pUntil(content[i])) {
                    return content.Substring(start, i - start);
                }
                i++;
            }
            return content.Substring(start);
        }
        
        private static bool TryParseCompositeType(string token, FeatherProject project, out GmlCompositeType result)
        {
            // Parsing fails when FromString throws, or when the result includes Unset. On the
            // throw path the result is set to Unset.
            try {
                result = GmlCompositeType.FromString(token, project);
                return !result.IsAny(eGmlType.Unset);
            } catch {
                result = GmlCompositeType.Unset;
                return false;
            }
        }

        /// <summary>
        /// Returns the trailing run of spaces and tabs in their original order.
        /// </summary>
        public static string DetectTabString(string whitespace)
        {
            if (whitespace is null) {
                throw new ArgumentNullException(nameof(whitespace));
            }

            StringBuilder builder = new(whitespace.Length);
            // Walks back from the end and stops at the first character that is not a space or tab.
            // Inserting at 0 keeps the original order, so "x\n\t  " yields a tab then two spaces,
            // and input with no trailing run yields an empty string.
            for (int i = whitespace.Length - 1; i >= 0; i--) {
                char c = whitespace[i];
                if (c != ' ' && c != '\t') {
                    break;
                }
                builder.Insert(0, c);
            }
            return builder.ToString();
        }
    }
}
