using System;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Config
{
    /// <summary>
    /// Represents the naming rule the programmer is expected to adhere to in this project.
    /// </summary>
    public class NamingRule
    {
        /// <summary>
        /// Gets or sets the enforced style of the identifier.
        /// </summary>
        [Prefs("NameStyle", "Naming Style", "Feather_NamingStyle", "intellisense", ePrefType.Enum)]
        public NameStyle Style { get; set; }

        /// <summary>
        /// Gets or sets the expected prefix for the identifier. This prefix must appear before
        /// any a potential <see cref="Suffix"/> if it exists, but it may also appear after
        /// unconstrained underscores.
        /// </summary>
        [Prefs("Prefix", "Prefix", "Feather_NamingPrefix", "intellisense", ePrefType.Text)]
        public string Prefix { get; set; }
        
        /// <summary>
        /// Gets or sets the expected suffix for the identifier. This suffix must appear after
        /// any potential <see cref="Prefix"/> if it exists, but it may be followed by unconstrained
        /// underscores.
        /// </summary>
        [Prefs("Suffix", "Suffix", "Feather_NamingSuffix", "intellisense", ePrefType.Text)]
        public string Suffix { get; set; }
        
        /// <summary>
        /// Gets or sets whether identifiers may have leading and/or trailing unconstrained underscores.
        /// </summary>
        [Prefs("PreserveUnderscores", "PreserveUnderscores", "Feather_NamingPreserveUnderscores", "intellisense", ePrefType.Boolean)]
        public bool PreserveUnderscores { get; set; }
        
        /// <summary>
        /// Initialises a new instance of the <see cref="NamingRule"/> class.
        /// </summary>
        public NamingRule() {
            Prefix = "";
            Suffix = "";
            Style = NameStyle.lowerCamelCase;
            PreserveUnderscores = false;
        }
        
        /// <summary>
        /// Queries if the specified function identifier is conform to this rule.
        /// </summary>
        /// <param name="ident">The identifier to validate.</param>
        /// <returns>True if the identifier is conform to this rule, otherwise false.</returns>
        public bool Validate(string ident) {
            if (ident is null)
                throw new ArgumentNullException(nameof(ident));

            // An empty identifier passes every style.
            if (ident.Length is 0 || Style is NameStyle.Unconstrained)
                return true;
            
            // Before we can validate underscore counts or if name is all underscores we need to
            // check for underscores and calculate a few indices.
            int leadingUnderscoreEnd = 0;
            int trailingUnderscoreEnd = ident.Length;
            
            if (PreserveUnderscores) {
                // Leading Underscore Preserve
                // Skip over any leading underscores.
                while (leadingUnderscoreEnd < ident.Length) {
                    if (ident[leadingUnderscoreEnd] is not '_')
                        break;
                    leadingUnderscoreEnd++;
                }

                // Trailing Underscore Preserve
                // Skip over any trailing underscores.
                while (trailingUnderscoreEnd > 0) {
                    if (ident[trailingUnderscoreEnd - 1] != '_')
                        break;
                    trailingUnderscoreEnd--;
                }
                
                // Check if the trimmed ident starts with the prefix and ends with the suffix. We
                // virtually trim the underscores for each comparison.
                if (Prefix.Length > 0 && !ident.AsSpan(leadingUnderscoreEnd).StartsWith(Prefix, StringComparison.Ordinal))
                    return false;
                if (Suffix.Length > 0 && !ident.AsSpan(0, trailingUnderscoreEnd).EndsWith(Suffix, StringComparison.Ordinal))
                    return false;
            }
            else {
                // An empty prefix or suffix always matches.
                if (!ident.StartsWith(Prefix, StringComparison.Ordinal))
                    return false;
                
                if (!ident.EndsWith(Suffix, StringComparison.Ordinal))
                    return false;
            }
            
            // Remove the prefix and suffix from the ident and calculate indices: the indices
            // cover the "payload" of the ident.
            int firstCharacterIdx = leadingUnderscoreEnd + Prefix.Length;
            
            int payloadLength = trailingUnderscoreEnd - firstCharacterIdx - Suffix.Length;
            // A name made only of prefix and suffix, for example "m_" with prefix "m_", has no
            // payload and fails.
            if (payloadLength <= 0)
                return false;
            payloadLength = Math.Max(0, payloadLength); // Just in case there is an edge case

            // Perform validation depending on the selected style.
            switch (Style) {
                case NameStyle.UpperCamelCase:
                    // IsLower is used rather than "is upper", so a digit or underscore as first
                    // character passes.
                    return !char.IsLower(ident[firstCharacterIdx]) && ValidateCamelCasing(ident, firstCharacterIdx, payloadLength);
                case NameStyle.lowerCamelCase:
                    return !char.IsUpper(ident[firstCharacterIdx]) && ValidateCamelCasing(ident, firstCharacterIdx, payloadLength);
                case NameStyle.ALL_UPPER:
                    // This loop runs to trailingUnderscoreEnd, so the suffix is checked for case
                    // too, unlike the camel-case branches.
                    for (int charIdx = firstCharacterIdx; charIdx < trailingUnderscoreEnd; charIdx++) {
                        char identChar = ident[charIdx];
                        if (char.IsLower(identChar) && !char.IsDigit(identChar) && identChar is not '_')
                            return false;
                    }
                    return true;
                case NameStyle.all_lower:
                    for (int charIdx = firstCharacterIdx; charIdx < trailingUnderscoreEnd; charIdx++) {
                        char identChar = ident[charIdx];
                        if (char.IsUpper(identChar) && !char.IsDigit(identChar) && identChar is not '_')
                            return false;
                    }
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns whether the specified sub-region in the specified identifier
        /// is adherent to CamelCase.
        /// </summary>
        /// <param name="ident">The identifier to validate.</param>
        /// <param name="i">The offset of the first character in the sub-region.</param>
        /// <param name="len">The length of the sub-region.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ValidateCamelCasing(string ident, int i, int len) {
            // Camel case only rules out underscores inside the payload; the case of the other
            // characters is not checked.
            return ident.IndexOf('_', i, len) == -1;
        }

        /// <summary>
        /// Returns an adjusted string that follows the configured naming rule.
        /// </summary>
        /// <param name="ident">The identifier to adjust.</param>
        /// <returns>A new identifier that matches the configured naming rule, equal
        /// to the specified ident if the specified ident is already conform to
        /// the rule.</returns>
        public string FixIdentConformity(string ident) {
            if (ident is null)
                throw new ArgumentNullException(nameof(ident));
            if (Style is NameStyle.Unconstrained)
                return ident;
    
            StringBuilder builder = new StringBuilder(ident.Length);

            // Find where the identifier starts and ends in terms of letters, not underscores.
            int firstIdentCharIdx;
            int lastIdentCharIdx;
            int trailingUnderscoreCount;
            // Leading underscores are copied out unchanged and trailing ones are counted so they
            // can be appended after the suffix.
            if (PreserveUnderscores) {
                // ---- Leading Underscore Processing ----
                // Jump past leading underscores.
                int offset = 0;
                int length = ident.Length;
                while (offset < ident.Length) {
                    // Break at any point whenever we're at the end of the underscores.
                    if (ident[offset] != '_')
                        break;
                    offset++;
                }

                // ---- Trailing Underscore Processing ----
                // Jump past trailing underscores.
                trailingUnderscoreCount = 0;
                while (length > offset) {
                    if (ident[length - 1] != '_')
                        break;
                    length--;
                    trailingUnderscoreCount++;
                }

                firstIdentCharIdx = offset;
                lastIdentCharIdx = length;
                
                // Copy in the leading underscores.
                builder.Append('_', offset);
            }
            else {
                // Every member is a character.
                firstIdentCharIdx = 0;
                lastIdentCharIdx = ident.Length;
                trailingUnderscoreCount = 0;
            }
            
            // Append the prefix and adjust idx.
            builder.Append(Prefix);
            // The prefix is always written out; an existing prefix is skipped in the source so it
            // does not appear twice.
            if (ident.AsSpan(firstIdentCharIdx, lastIdentCharIdx - firstIdentCharIdx).StartsWith(Prefix, StringComparison.Ordinal))
                firstIdentCharIdx += Prefix.Length;
            // The suffix check ignores preserved trailing underscores, so an existing suffix
            // before them is detected.
            if (ident.AsSpan(firstIdentCharIdx, lastIdentCharIdx - firstIdentCharIdx).EndsWith(Suffix, StringComparison.Ordinal))
                lastIdentCharIdx -= Suffix.Length;
            
            // Perform refactor depending on the selected style.
            switch (Style) {
                case NameStyle.UpperCamelCase:
                    RunCamelCaseRule(ident, builder, firstIdentCharIdx, lastIdentCharIdx, true);
                    break;
                case NameStyle.lowerCamelCase:
                    RunCamelCaseRule(ident, builder, firstIdentCharIdx, lastIdentCharIdx, false);
                    break;
                case NameStyle.ALL_UPPER:
                    RunCaseUnderscoreRule(ident, builder, firstIdentCharIdx, lastIdentCharIdx, true);
                    break;
                case NameStyle.all_lower:
                    RunCaseUnderscoreRule(ident, builder, firstIdentCharIdx, lastIdentCharIdx, false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            // Append the suffix and trailing underscores.
            builder.Append(Suffix);
            builder.Append('_', trailingUnderscoreCount);
            
            return builder.ToString();
        }

        /// <summary>
        /// Fixes the casing of every character in the specified identifier
        /// so that it follows the camel cases rule.
        /// </summary>
        /// <param name="ident">The identifier to adjust.</param>
        /// <param name="builder">The builder to write the adjusted identifier into.</param>
        /// <param name="i">The offset of the first character to adjust.</param>
        /// <param name="identLen">The length of the identifier.</param>
        /// <param name="upper">True if the first character is to be upper-cased,
        /// otherwise false.</param>
        private static void RunCamelCaseRule(string ident, StringBuilder builder, int i, int identLen, bool upper) {
            // Skip underscores. These are always written out before the end of this
            // method re-writes them.
            while (i < identLen) {
                if (ident[i] is not '_')
                    break;
                i++;
            }
            
            // Number out idents which are all upper-case, eg. API_THINGY
            int initialBuilderLen = builder.Length;
            int initialIdx = i;
            for (; i < identLen; i++) {
                char ch = ident[i];
                if (!char.IsUpper(ch))
                    break;
                builder.Append(i == initialIdx && upper
                    ? char.ToUpperInvariant(ch)
                    : char.ToLowerInvariant(ch));
            }

            // If the entire ident was upper case we are done; otherwise clear the
            // builder and start over.
            if (i >= identLen)
                return;

            // The partial all-upper output is removed before the mixed-case pass starts again from
            // the first character.
            builder.Remove(initialBuilderLen, builder.Length - initialBuilderLen);
            // Move backwards.
            i = initialIdx;
            
            // Append first character, respective of allowUpper.
            builder.Append(upper ? char.ToUpperInvariant(ident[i]) : char.ToLowerInvariant(ident[i]));
            bool foundTrailingUpper = false;
            bool upperNext = false;
            i++;

            // Parse camel casing.
            for (; i < identLen; i++) {
                char ch = ident[i];
                
                // Ignore and upper case the next character for underscores.
                if (char.IsUpper(ch)) {
                    // In a run of capitals only the first is kept upper; the run is lowered and a
                    // capital comes back at the next lowercase letter, so "HTTPServer" becomes
                    // "httpServer".
                    if (i < identLen - 1 && char.IsUpper(ident[i + 1])) {
                        foundTrailingUpper = true;
                        upperNext = false;
                    }
                    else {
                        upperNext = !foundTrailingUpper || (i < identLen - 1 && char.IsLower(ident[i + 1]));
                        foundTrailingUpper = false;
                    }
                }
                else {
                    // Underscores are treated as a Camel Case separator.
                    if (ch is '_') {
                        // The underscore is dropped and the next character is capitalised, so
                        // "my_var" becomes "myVar".
                        upperNext = true;
                        continue;
                    }

                    if (foundTrailingUpper) {
                        foundTrailingUpper = false;
                        upperNext = true;
                    }
                }

                builder.Append(upperNext ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
                upperNext = false;
            }
        }
        /// <summary>
        /// Fixes the casing of every character in the specified identifier
        /// so that it follows the case with underscores rule.
        /// </summary>
        /// <param name="ident">The identifier to adjust.</param>
        /// <param name="builder">The builder to write the adjusted identifier into.</param>
        /// <param name="i">The offset of the first character to adjust.</param>
        /// <param name="identLen">The length of the identifier.</param>
        /// <param name="upper">True if the first character is to be upper-cased,
        /// otherwise false.</param>
        private static void RunCaseUnderscoreRule(string ident, StringBuilder builder, int i, int identLen, bool upper) {
            // Runs of underscores collapse into one, and a lower-to-upper boundary gains one, so
            // "myVar" becomes "MY_VAR".
            char lastChar = '\0';
            for (; i < identLen; i++) {
                char ch = ident[i];
                
                // Multiple consecutive underscores are invalid.
                if (lastChar is '_' && ch is '_')
                    continue;

                // Insert an underscore whenever a lower-case letter is followed by an upper-case one.
                switch (lastChar) {
                    case '\0': break;
                    case '_': break;
                    default:
                        if (char.IsLower(lastChar) && char.IsUpper(ch))
                            builder.Append('_');

                        break;
                }

                lastChar = ch;
                builder.Append(upper ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
            }
        }
        /// <summary>
        /// Defines how an enforcement region is to break down a programmer's identifier
        /// name and perform naming checks.
        /// </summary>
        public enum NameStyle
        {
            /// <summary>
            /// There are no restrictions in place on this region.
            /// </summary>
            Unconstrained,
            
            /// <summary>
            /// Each identifier must begin with a capital letter.
            /// </summary>
            UpperCamelCase,
            /// <summary>
            /// Each identifier must begin with a lowercase letter.
            /// </summary>
            lowerCamelCase,
            /// <summary>
            /// Each identifier may only consist of alphanumeric ASCII characters,
            /// in upper case and separated by underscores.
            /// </summary>
            ALL_UPPER,
            /// <summary>
            /// Each identifier may only consist of alphanumeric ASCII characters
            /// in all lower case and separated by underscores.
            /// </summary>
            all_lower
        }
    }
}
