using System;
using System.Reflection;

namespace DalroMex.Feather.Config {
    /// <summary>
    /// Exposes information about a lint message stored in the global feather
    /// settings class.
    /// </summary>
    public sealed class LintMessageMetadata {
        /// <summary>
        /// The string form of this message, cached for perf, when not null.
        /// </summary>
        private string message;

        /// <summary>
        /// The property of the lint database that holds the enum value
        /// indicating the active importance of this message.
        /// </summary>
        private readonly PropertyInfo typeProperty;

        /// <summary>
        /// A reference to the parent object for <see cref="typeProperty"/>;
        /// this is what is passed as the target parameter of the
        /// <see cref="PropertyInfo.SetMethod"/> method.
        /// </summary>
        private readonly object lintDatabase;

        /// <summary>
        /// Gets the lookup code of this message.
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// Gets the human-readable form of this message, using the localisation
        /// for GMEdit.
        /// </summary>
        /// <remarks>
        /// If the external language string for this message contains no hyphen, this
        /// property returns that string unchanged.
        /// </remarks>
        public string Message {
            // The text is cached only when it contains a hyphen; otherwise the lookup runs again
            // on every read.
            get {
                if (message == null) {
                    // Get external string.
                    string originalMessage = FeatherRuntime.HACK_Language_GetString("Feather_" + Code);

                    // Feather message texts always begin with "GMXXXX - " but
                    // if we cant find the hypen it means that the localisation system
                    // returned an invalid string.
                    int startIdx = originalMessage.IndexOf('-');
                    if (startIdx == -1)
                        return originalMessage;

                    // Trim the Feather Message Code Prefix and whitespace.
                    message = originalMessage[(startIdx + 1)..].TrimStart();
                }

                return message;
            }
        }

        /// <summary>
        /// Gets the type of message this is for. Reading and writing this property
        /// always reads and writes to the lint database.
        /// </summary>
        public LintType Type { 
            // Not cached: every access goes through reflection to the live database value.
            get => (LintType)typeProperty.GetValue(lintDatabase);
            set => typeProperty.SetValue(lintDatabase, value); 
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="LintMessageMetadata"/>
        /// class.
        /// </summary>
        /// <param name="code">The lookup code for this message.</param>
        /// <param name="typeProperty">The type property associated with this
        /// metadata.</param>
        /// <param name="lintDatabase">The lint database this metadata was created
        /// for.</param>
        public LintMessageMetadata(string code, PropertyInfo typeProperty, object lintDatabase) {
            Code = code ?? throw new ArgumentNullException(nameof(code));
            this.typeProperty = typeProperty ?? throw new ArgumentNullException(nameof(typeProperty));
            this.lintDatabase = lintDatabase ?? throw new ArgumentNullException(nameof(lintDatabase));
        }
        /// <summary>
        /// Clears the cached text so the next Message read looks it up again after a language
        /// change.
        /// </summary>
        public void InvalidateLocalization() {
            message = null;
        }
    }
}
