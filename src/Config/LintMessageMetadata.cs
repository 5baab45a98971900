/*
 * Pairs a lint code with its localized message text and a severity that is read and written
 * through reflection on a property of a separate settings object. The message is fetched lazily
 * and cached until InvalidateLocalization clears it.
 */
using System;
using System.Collections.Immutable;
using System.Reflection;

namespace DalroMex.Feather.Config {
    public sealed class LintMessageMetadata {
        private string? message;

        private readonly PropertyInfo typeProperty;
        private readonly object lintDatabase;
        public string Code { get; }
        public string Message {
            get {
                if (message == null) {
                    string localized = FeatherRuntime.HACK_Language_GetString("Feather_" + Code);
                    // Keeps the text after the first '-' with leading spaces trimmed, so "X -
                    // Text" becomes "Text". Without a dash the whole string is returned but not
                    // cached, so the lookup repeats on every read.
                    int descriptionIndex = localized.IndexOf('-');
                    if (descriptionIndex == -1) {
                        return localized;
                    }
                    message = localized[(descriptionIndex + 1)..].TrimStart();
                }
                return message;
            }
        }
        public LintType Type {
            // Unboxes to LintType, so the reflected property must hold exactly that type or the
            // cast throws.
            get => (LintType)typeProperty.GetValue(lintDatabase);
            set => typeProperty.SetValue(lintDatabase, value);
        }

        public LintMessageMetadata(string code, PropertyInfo typeProperty, object lintDatabase) {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            this.typeProperty = typeProperty ?? throw new ArgumentNullException(nameof(typeProperty));
            this.lintDatabase = lintDatabase ?? throw new ArgumentNullException(nameof(lintDatabase));
        }

        public void InvalidateLocalization() {
            message = null;
        }
    }
}
