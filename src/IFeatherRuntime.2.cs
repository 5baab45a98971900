using DalroMex.Feather.Config;
using System;
using System.Threading;
using SolbeTec.Resources;

namespace DalroMex.Feather {
    /// <summary>
    /// Represents an interface for a feather runtime. This can be used to perform IDE tasks.
    /// </summary>
    public interface IFeatherRuntime {
        // Shared feather objects.
        public FeatherProject   Project { get; }
        /// <summary>
        /// Settings shared by the whole runtime; changes take effect only after they are saved.
        /// </summary>
        public IFeatherSettings Settings { get; }
        public bool             IsEnabled { get; }
        public bool             IsLspEnvironment { get; }
        public void             ParseProject(bool mandatory);
        public void             ParseContext(ResourceContext context);
        /// <summary>
        /// Removes the diagnostics reported for a single resource context.
        /// </summary>
        void ClearDiagnostics(ResourceContext context);
        
        /// <summary>
        /// Sets the state of the analysis progress bar up top.
        /// </summary>
        public void SetAnalysisProgress(float progress, string title);
        
        /// <summary>
        /// Enqueues a job for syncing. 
        /// </summary>
        public BgJob EnqueueJob(Action<CancellationToken> job);
        
        // GMEdit external functions.
        /// <summary>
        /// GMEdit external function to remove a file from the sources cache and insert new source from file for a new resource.
        /// </summary>
        public void HACK_FileCache_Remove(ResourceBase resource);
        /// <summary>
        /// GMEdit external function to patch in new content to save in the event of a save action on this file.
        /// </summary>
        public void HACK_FileCache_ProcessContentToSave();
        /// <summary>
        /// GMEdit external function to create a new asset.
        /// </summary>
        public void HACK_CreateAsset(string assetType, string name);
        
        /// <summary>
        /// Opens the specified resource in the code editor.
        /// </summary>
        /// <param name="resource">The resource to open.</param>
        /// <param name="subresource">For complex resources, a subresource
        /// of the specified resource that requires select e.g. a code
        /// editor tab.</param>
        public void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource);
        
        /// <summary>
        /// Updates a message highlighter's caret tracking.
        /// </summary>
        /// <param name="resourceContext">The resource context whose highlighter
        /// is to be reset.</param>
        public void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext);

        /// <summary>
        /// Externally gets the 'message' for GMEdit's augmented localization packs.
        /// </summary>
        /// <param name="key">The key to lookup. Be warned that key is case sensitive.</param>
        /// <returns>The string for the matching key.</returns>
        public string HACK_Language_GetString(string key);

        /// <summary>
        /// GMEdit external function to add a new property to a GMObject.
        /// </summary>
        /// <param name="gmObject">The GMObject.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="type">The Type of the property.</param>
        /// <param name="value">The Value of the property.</param>
        public void HACK_NotifyAddNewProperty(GMObject gmObject, string name, eObjectPropertyType type, object value);

        /// <summary>
        /// Shows the specified message in the GMEdit user interface.
        /// </summary>
        /// <param name="title">The title of the message.</param>
        /// <param name="content">The contents of the message.</param>
        public void ShowMessage(string title, string content);
    }
}
