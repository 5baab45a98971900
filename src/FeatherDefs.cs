namespace DalroMex.Feather
{
    /// <summary>
    /// These values level are used by the IDE (or other providers) to manage
    /// how aggressively to report issues found through static analysis.
    /// </summary>
    /// <remarks>
    /// This is really just <see cref="DiagnosticSeverity"/> but LanguageServer related DLLs can't be linked here for whatever reason.
    /// </remarks>
    public enum LintType {
        /// <summary>
        /// Indicates this is a definite mistake that will fail during
        /// parse or runtime.
        /// </summary>
        Error,
        /// <summary>
        /// Indicates that this might be a mistake, but the project is configured
        /// to not be as strict about this.
        /// </summary>
        Warn,
        /// <summary>
        /// Indicates that this is either questionable design or definitely a design
        /// flaw.
        /// </summary>
        Suggestion,
        /// <summary>
        /// Indicates that this range of code should be ignored by the static analyser.
        /// </summary>
        Ignore
    }

    /// <summary>
    /// Directives that change which lint messages are reported within a region of code.
    /// </summary>
    public enum LintMessageDirectiveType {
        None,
        Disable,
        Restore,
        DisableOnce,
        UseProfile
    }

    /// <summary>
    /// Describes the type of the current highlighted context for the cursor.
    /// </summary>
    public enum ContextType
    {
        /// <summary>
        /// Indicates that no context was found.
        /// </summary>
        None,
        /// <summary>
        /// Indicates that this is a global script file.
        /// </summary>
        Script,
        /// <summary>
        /// Indicates that this is a GML function.
        /// </summary>
        Function,
        /// <summary>
        /// Indicates that this context is a struct that is attached to another function context.
        /// </summary>
        Struct,
        /// <summary>
        /// Indicates that this is a GML object.
        /// </summary>
        Object,
        /// <summary>
        /// Indicates that this is a GML object event.
        /// </summary>
        Event,
        /// <summary>
        /// Indicates that this is a timeline.
        /// </summary>
        Timeline,
        /// <summary>
        /// Indicates that this is a timeline moment.
        /// </summary>
        Moment,
        /// <summary>
        /// Indicates that this is room creation code.
        /// </summary>
        RoomCreationCode,
        /// <summary>
        /// Indicates that this is instance creation code.
        /// </summary>
        InstanceCreationCode,
        /// <summary>
        /// Indicates that this is a GML enum. In this case, completions are populated with known instances of enum entries.
        /// </summary>
        Enum,
        /// <summary>
        /// Indicates that this is an anonymous function.
        /// </summary>
        Lambda
    }
}
