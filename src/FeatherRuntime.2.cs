/*
 * A static facade that forwards each property and call to one IFeatherRuntime implementation.
 * Initialize must be called before any other member, because the rest dereference the stored
 * implementation directly. The host supplies the project, settings, job queue, messaging and file
 * cache behaviour, and this class only passes calls through.
 */
using System;
using System.Threading;
using DalroMex.Feather.Config;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace DalroMex.Feather;

public static class FeatherRuntime
{
    /// <summary>
    /// This stays null until Initialize runs; null! only silences the nullable warning.
    /// </summary>
    private static IFeatherRuntime impl = null!;

    public static FeatherProject Project => impl.Project;
    public static IFeatherSettings Settings => impl.Settings;
    public static bool IsEnabled => impl.IsEnabled;
    public static bool IsLspEnvironment => impl.IsLspEnvironment;

    /// <summary>
    /// It accepts a non-null implementation exactly once. A second call throws
    /// InvalidOperationException, and nothing here resets the field, so the implementation cannot
    /// be swapped later.
    /// </summary>
    public static void Initialize(IFeatherRuntime newImpl)
    {
        if (newImpl == null)
            throw new ArgumentNullException(nameof(newImpl));

        if (impl != null)
            throw new InvalidOperationException("Already initialized");

        impl = newImpl;
    }

    /// <summary>
    /// Each member from here on passes its arguments unchanged to the implementation and returns
    /// whatever that returns.
    /// </summary>
    public static void ParseProject(bool mandatory) => impl.ParseProject(mandatory);
    public static void ParseContext(ResourceContext context) => impl.ParseContext(context);
    public static void ClearDiagnostics(ResourceContext context) => impl.ClearDiagnostics(context);
    public static void SetAnalysisProgress(float progress, string? title = null) => impl.SetAnalysisProgress(progress, title);
    public static BgJob EnqueueJob(Action<CancellationToken> job) => impl.EnqueueJob(job);
    public static void HACK_FileCache_Remove(ResourceBase resource) => impl.HACK_FileCache_Remove(resource);
    public static void HACK_CreateAsset(string assetType, string name) => impl.HACK_CreateAsset(assetType, name);
    public static void HACK_OpenSearchResult(ResourceBase? resource, ResourceBase? subresource) => impl.HACK_OpenSearchResult(resource, subresource);
    public static void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext? resourceContext) => impl.HACK_MessageHighlighter_ResetCursorTracking(resourceContext);
    public static string HACK_Language_GetString(string key) => impl.HACK_Language_GetString(key);
    public static void HACK_NotifyAddNewProperty(GMObject gmObject, string name, eObjectPropertyType type, object? value) => impl.HACK_NotifyAddNewProperty(gmObject, name, type, value);
    public static void ShowMessage(string title, string content) => impl.ShowMessage(title, content);
    public static void HACK_FileCache_ProcessContentToSave() => impl.HACK_FileCache_ProcessContentToSave();
}
