// Stand-in for the editor's resource model (SolbeTec.Resources.Prefabs): only the members Feather calls.
namespace SolbeTec.Resources.Prefabs;

/// <summary>A prefab package's id and version; a prefab project is named by its serialisation.</summary>
public sealed record PackageIdAndVersion(string PackageId, string Version)
{
    /// <summary>"id-version", or the id alone when there is no version.</summary>
    public string Serialisation => string.IsNullOrEmpty(Version) ? PackageId : PackageId + "-" + Version;
}
