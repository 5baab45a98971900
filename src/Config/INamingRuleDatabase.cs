/*
 * Declares a settings contract that holds one naming rule for each kind of script symbol or
 * project resource, plus a blocklist string and a toggle for the GM2017 help label.
 * Implementations answer name-blocking queries through IsNameBlocked.
 */
using DalroMex.Feather.Helper;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.Config
{
    public interface INamingRuleDatabase
    {
        bool GM2017HelpLabel { get; set; }
        string Blocklist { get; set; }
        NamingRule InstanceVariable { get; set; }
        NamingRule LocalVariable { get; set; }
        NamingRule ParamVariable { get; set; }
        NamingRule Enum { get; set; }
        NamingRule EnumMember { get; set; }
        NamingRule Macro { get; set; }
        NamingRule Function { get; set; }
        NamingRule ConstructorFunction { get; set; }
        NamingRule AnimationCurve { get; set; }
        NamingRule Sprite { get; set; }
        NamingRule TileSet { get; set; }
        NamingRule Sound { get; set; }
        NamingRule Path { get; set; }
        NamingRule Script { get; set; }
        NamingRule Shader { get; set; }
        NamingRule Font { get; set; }
        NamingRule Timeline { get; set; }
        NamingRule Object { get; set; }
        NamingRule Room { get; set; }
        NamingRule Sequence { get; set; }
        NamingRule ParticleSystem { get; set; }
        NamingRule Extension { get; set; }
        NamingRule Notes { get; set; }
        NamingRule OtherResource { get; set; }
        /// <summary>
        /// Takes a single name and reports whether it is blocked. How the Blocklist string is
        /// parsed and matched is left to the implementation.
        /// </summary>
        bool IsNameBlocked(string name);
    }
}
