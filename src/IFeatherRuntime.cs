/*
 * Contract between the linter and its host. It exposes the current FeatherProject and settings,
 * requests parsing of a whole project or one resource context, clears that context's diagnostics,
 * reports progress and queues background work. EnqueueJob passes each job a CancellationToken and
 * returns a BgJob.
 */
using System;
using System.Threading;
using DalroMex.Feather.Config;
using SolbeTec.Resources;

namespace DalroMex.Feather;

public interface IFeatherRuntime
{
    FeatherProject Project { get; }
    IFeatherSettings Settings { get; }
    bool IsEnabled { get; }
    bool IsLspEnvironment { get; }

    void ParseProject(bool mandatory);
    void ParseContext(ResourceContext context);
    void ClearDiagnostics(ResourceContext context);
    void SetAnalysisProgress(float progress, string title);
    BgJob EnqueueJob(Action<CancellationToken> job);
    void HACK_FileCache_Remove(ResourceBase resource);
    void HACK_FileCache_ProcessContentToSave();
    void HACK_CreateAsset(string assetType, string name);
    void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource);
    void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext);
    string HACK_Language_GetString(string key);
    void HACK_NotifyAddNewProperty(GMObject gmObject, string name, eObjectPropertyType type, object value);
    void ShowMessage(string title, string content);
}
