using DalroMex.Feather.Utility;

namespace DalroMex.Feather.Rule.Feather
{
    /// <summary>
    /// Enumerates the Disable Feather Rule Mode.
    /// </summary>
    public enum DisableRuleMode
    {
        /// <summary>
        /// No Disable Mode was present.
        /// </summary>
        None,

        /// <summary>
        /// Once Disable.
        /// </summary>
        Once,

        /// <summary>
        /// Script disable.
        /// </summary>
        Script,

        /// <summary>
        /// Scoped Disable.
        /// </summary>
        Scoped,
    }
}
