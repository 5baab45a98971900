/*
 * Two small enums: in-source directive kinds and message severities.
 */
namespace DalroMex.Feather;

public enum LintMessageDirectiveType
{
    None = 0,
    Disable,
    Restore,
    DisableOnce,
    UseProfile
}

public enum LintType
{
    Error = 0,
    Warn,
    Suggestion,
    Ignore
}
