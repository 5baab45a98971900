/*
 * Mirrors a GMProject's resources as ResourceContext objects, keeps that set current as the
 * project changes, and drives parsing through FeatherRuntime. FromGMProject builds the project on
 * a long-running task. It loads prefab projects first, feeds each resource through Resource_OnAdd
 * with parsing suppressed, registers the contexts with the DependencyWalker and runs one ParseAll;
 * only then does it attach the project-level event handlers. Resource_OnAdd hooks per-resource
 * watchers, and the change handlers compare the resource's current lists with Contexts, then
 * request a re-parse when something was added or removed. The surpressParsing flag is state shared
 * by all of these paths: batch work sets it to avoid one parse per step, and isProjectParsing lets
 * removal wait for a running ParseAll.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using Feather.Logic;
using DalroMex.Feather.Logic.Flow;
using DalroMex.Feather.Lsp;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Compiler.Flow;
using DalroMex.Feather.Rule.Compiler.Statement;
using DalroMex.Feather.Rule.Compiler.Statement.Lint;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec.Resources;

namespace DalroMex.Feather;

public sealed class FeatherProject
{
    /// <summary>
    /// While true, ParseAll returns at once, a running ParseAll loop stops before its next context,
    /// and the add, remove and extension handlers skip their ParseProject request. Code that sets
    /// it saves the old value and restores it in a finally block, so nested use (a rename runs
    /// remove then add) keeps the outer caller's state.
    /// </summary>
    private bool surpressParsing;
    /// <summary>
    /// True only from the start of ParseAll until its finally block; Resource_OnRemove waits on it
    /// for up to 250 ms before changing Contexts.
    /// </summary>
    private bool isProjectParsing;

    /// <summary>
    /// Resource type names that Resource_OnAdd accepts: those flagged primary in the serialisation
    /// metadata, plus GMRoomUI, which the constructor adds by hand.
    /// </summary>
    private readonly HashSet<string> primaryResourceTypes;
    
    #region Events
    
    public delegate void DelOnParseAllComplete(object sender);
    public delegate void DelOnContextParsed(ResourceContext context);
    
    public event DelOnParseAllComplete? OnParseAllComplete;
    public event DelOnContextParsed? OnContextParsed;
    
    #endregion
    
    public GMProject GMProject { get; }
    public ResourceContextCollection Contexts { get; }
    public List<FeatherProject> Prefabs { get; }
    
    public Dictionary<string, GmlMacro> Macros { get; }
    public int MacrosVersion { get; set;  }
    public Dictionary<string, ResourceContext> Enums { get; }
    public Dictionary<string, HashSet<string>> FunctionParentContexts { get; }
    /// <summary>
    /// Name each tracked resource had when Resource_OnAdd last saw it. Resource_NameChanged
    /// compares against it to detect a real rename and to supply the old name to the rewriter, and
    /// Resource_OnRemove uses membership to ignore resources never tracked.
    /// </summary>
    public Dictionary<ResourceBase, string> ResourceNames { get; }
    /// <summary>
    /// Keyed by function name only, so a later extension file with the same function name replaces
    /// the earlier entry, and removing one extension deletes the entry by name whichever extension
    /// added it.
    /// </summary>
    public Dictionary<string, GMExtensionFunctionContext> ExtensionFunctions { get; }
    public Dictionary<string, GMExtensionConstant> ExtensionConstants { get; }
    public List<ProjectLintMessageDirective> Directives { get; }
    
    /// <summary>
    /// Struct context named "global" with no container resource, created once per project.
    /// </summary>
    public ResourceContext Global { get; }
    public DependencyWalker Dependencies { get; }
    
    /// <summary>
    /// Incremented by every ParseAll and ParseSingle call before any parsing, so it rises even when
    /// that parse is later cancelled or throws.
    /// </summary>
    public Int32 Version { get; private set; }

    /// <summary>
    /// capacity is the resource count from FromGMProject_Internal and presizes the per-resource
    /// maps; the maps keyed by macro, enum or extension name start at a fixed 128.
    /// </summary>
    private FeatherProject(GMProject gmProject, Int32 capacity = 0) 
    {
        this.GMProject = gmProject ?? throw new ArgumentNullException(nameof(gmProject));
        
        this.Contexts = new ResourceContextCollection(this, capacity);
        this.Prefabs = new List<FeatherProject>();
        this.ResourceNames = new Dictionary<ResourceBase, string>(capacity);
        this.Macros = new Dictionary<string, GmlMacro>(128);
        this.MacrosVersion = 0;
        this.Enums = new Dictionary<string, ResourceContext>(128);
        this.FunctionParentContexts = new Dictionary<string, HashSet<string>>(capacity);
        this.ExtensionFunctions = new Dictionary<string, GMExtensionFunctionContext>(128);
        this.ExtensionConstants = new Dictionary<string, GMExtensionConstant>(128);
        this.Directives = new List<ProjectLintMessageDirective>();
        this.Global = new ResourceContext(ContextType.Struct, (ResourceBase?)null, this, "global");
        this.Dependencies = new DependencyWalker(this);

        this.surpressParsing = false;
        this.isProjectParsing = false;

        // Only metadata entries of type ResourceMetaData with isPrimary set contribute their names
        // here.
        this.primaryResourceTypes = new HashSet<string>(
            SerialiseInfo.MetaData().OfType<ResourceMetaData>().Where(x => x.isPrimary).Select(x => x.name));
        this.primaryResourceTypes.Add(nameof(GMRoomUI));
    }

    /// <summary>
    /// Detaches the four project-level handlers attached by FromGMProject and the per-resource
    /// watchers, walking the project's current resources, then closes the asset cache that
    /// FromGMProject opened.
    /// </summary>
    public void Close()
    {
        GMProject.StopWatchingForChange(this.Project_OnPostImport, "PostImportResources");
        GMProject.OnResourceAdded -= this.Resource_OnAdd;
        GMProject.OnResourceRemoved -= this.Resource_OnRemove;
        GMProject.OnActiveConfigChanged -= this.ActiveConfig_OnChange;
        
        foreach (ResourceBase resource in GMProject.GetResources(ContainerSorting.None))
        {
            this.UnhookResourceModificationWatch(resource);
        }
        
        ProjectAssetCache.CloseProject();
    }

    /// <summary>
    /// Rediscovers every context, asks the DependencyWalker for a parse order and parses each
    /// context in that order, then re-parses contexts hit by lint directives. Progress runs from
    /// 0.15 to 1.0; with 4 contexts it reports 0.15, 0.3625, 0.575 and 0.7875 before each parse.
    /// The finally block clears isProjectParsing, reports 1.0 and raises OnParseAllComplete even
    /// after cancellation or an exception.
    /// </summary>
    public void ParseAll(Boolean mandatory, CancellationToken cancelToken)
    {
        if (this.surpressParsing)
            return;
        
        FeatherRuntime.SetAnalysisProgress(0.15f);
        try
        {
            this.isProjectParsing = true;

            this.Version++;

            this.Contexts.Rediscover(this.Contexts);
            List<ResourceContext> list = this.Dependencies.ResolveDependencyOrder();
            // Re-checking surpressParsing on each pass lets Resource_OnRemove, which sets the flag
            // and then waits on isProjectParsing, end this loop early.
            for (Int32 i = 0; !this.surpressParsing && i < list.Count; i++)
            {
                ResourceContext context = list[i];
                FeatherRuntime.SetAnalysisProgress(0.15f + ((Single)i / list.Count) * 0.85f);
                // Cancellation throws out of the loop, so the directive re-parse below is skipped
                // but the finally block still runs.
                cancelToken.ThrowIfCancellationRequested();
                context.Parse(mandatory);
            }

            // Directives can come from contexts parsed late in the order while the paths they
            // cover were parsed earlier, so matching contexts are parsed again here.
            this.ReparseDirectiveAffectedContexts();
        }
        finally
        {
            this.isProjectParsing = false;
            
            FeatherRuntime.SetAnalysisProgress(1.0f);
            this.OnParseAllComplete?.Invoke(this);
        }
    }
    /// <summary>
    /// Re-parses one context and every function context nested in it. With includeDependencies, the
    /// walker also decides the order and can bring in contexts it depends on. Each parse is
    /// mandatory; only the root context is reported through OnContextParsed, and OnParseAllComplete
    /// is not raised.
    /// </summary>
    public void ParseSingle(ResourceContext context, Boolean includeDependencies, CancellationToken cancelToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        
        this.Version++;

        List<ResourceContext> contexts;
        List<ResourceContext> list = [context];
        // list holds only the root at this point, so rediscovery covers the root alone; the nested
        // function contexts found next are not rediscovered here.
        this.Contexts.Rediscover(list);
        
        // Depth-first walk over Meta.Functions. Example: script A declares f and g, and f declares
        // h. Popping A adds f then g; popping g adds nothing; popping f adds h, giving [A, f, g,
        // h].
        var stack = new Stack<ResourceContext>();
        stack.Push(context);
        while (stack.Count > 0)
        {
            ResourceContext item2 = stack.Pop();
            foreach (ResourceContext function in item2.Meta.Functions)
            {
                list.Add(function);
                stack.Push(function);
            }
        }
        
        if (includeDependencies)
        {
            // The collected contexts are registered with the walker before asking for the order
            // around the root context.
            this.Dependencies.AddRange(list);
            contexts = this.Dependencies.ResolveDependencyOrderFor(context);
        }
        else
        {
            contexts = list;
        }
        
        for (Int32 i = 0; i < contexts.Count; i++)
        {
            cancelToken.ThrowIfCancellationRequested();
            contexts[i].Parse(true);
        }

        // Only runs when at least one directive belongs to the context just parsed.
        if (this.Directives.Any(x => x.Context == context))
        {
            // This may result in double-reparsing some files.
            // scr_alarm_set -> scr_draw_string_draw -> scr_draw_string
            // scr_draw_string contains some declarations and a ProjectLintMessageDirective within
            // scr_alarm_set contains a reference within it to scr_draw_string
            // because scr_alarm_set gets visited early in the search, 
            // it will parse scr_draw_string before the ProjectLintMessageDirective.
            // for now, just reparse everything in that case.
            ReparseDirectiveAffectedContexts();
        }
        
        DispatchOnContextParsed(context);
    }

    /// <summary>
    /// Walks a copy of Directives taken at the start, so each pass uses the directives present
    /// then. Each context whose view path matches a directive is parsed again, once per matching
    /// directive. A directive with both Context and Directive null parses every context and ends
    /// the method, skipping any directives after it.
    /// </summary>
    public void ReparseDirectiveAffectedContexts()
    {
        ResourceContextCollection contexts = Contexts;
        var directives = new List<ProjectLintMessageDirective>(this.Directives);
        for (Int32 i1 = 0; i1 < directives.Count; i1++)
        {
            ProjectLintMessageDirective directive = directives[i1];
            if (directive.Context == null && directive.Directive == null)
            {
                for (Int32 i = 0; i < contexts.Count; i++)
                {
                    contexts[i].Parse(true);
                }

                return;
            }

            for (Int32 i = 0; i < contexts.Count; i++)
            {
                ResourceContext context = contexts[i];
                String path = LintMessageDirective.GetViewPath(context.Container);
                
                if (!directive.Directive.PathMatches(path))
                    continue;

                context.Parse(true);
            }
        }
    }

    /// <summary>
    /// Scripts and events count only when their code file path ends in "gml"; objects, timelines,
    /// room instances and rooms always count, and any other type does not.
    /// </summary>
    private static Boolean IsGmlAsset(ResourceBase asset)
    {
        return asset switch
        {
            GMScript script => script.GetScriptPath().EndsWith("gml"),
            GMEvent evnt => evnt.GetCodePath().EndsWith("gml"),
            GMObject => true,
            GMTimeline => true,
            GMRInstance => true,
            GMRoom => true,
            _ => false
        };
    }

    /// <summary>
    /// Tracks an accepted resource: records its name, hooks change watchers, builds a context for
    /// each GML-bearing part and adds them to Contexts. Types not handled by the switch return
    /// after the name and watchers are recorded. Extensions create no contexts; they only fill
    /// ExtensionFunctions and ExtensionConstants. Any exception is swallowed, so a failing resource
    /// is left partly tracked.
    /// </summary>
    private void Resource_OnAdd(ResourceBase resource)
    {
        try
        {
            if (resource is null || !this.primaryResourceTypes.Contains(resource.resourceType))
                return;

            this.ResourceNames[resource] = resource.name;

            this.HookResourceModificationWatch(resource);

            List<ResourceContext> contexts = [];
            
            // Local helper that appends to the contexts list above, skipping containers that
            // IsGmlAsset rejects.
            void EnqueueValidGmlAsset(ContextType type, ResourceBase container)
            {
                if (!IsGmlAsset(container))
                    return;
                
                contexts.Add(new ResourceContext(type, container, this));
            }

            switch (resource)
            {
                case GMScript script:
                    EnqueueValidGmlAsset(ContextType.Script, script);
                    break;
                
                // An object gets its own context plus one Event context per event in eventList.
                case GMObject obj:
                {
                    EnqueueValidGmlAsset(ContextType.Object, obj);
                    for (Int32 i = 0; i < obj.eventList.Count; i++)
                    {
                        EnqueueValidGmlAsset(ContextType.Event, obj.eventList[i]);
                    }
                } break;
                
                // Each moment contributes the context of its evnt; the timeline itself gets none.
                case GMTimeline timeline:
                {
                    for (Int32 i = 0; i < timeline.momentList.Count; i++)
                    {
                        EnqueueValidGmlAsset(ContextType.Moment, timeline.momentList[i].evnt);
                    }
                } break;
                
                // The room gets a creation-code context, and each instance that passes
                // IsApprovedRoomInstance gets its own.
                case GMRoom room:
                {
                    EnqueueValidGmlAsset(ContextType.RoomCreationCode, room);
                    foreach (GMRInstance instance in room.AllInstances().Where(IsApprovedRoomInstance))
                    {
                        EnqueueValidGmlAsset(ContextType.InstanceCreationCode, instance);
                    }
                } break;
                
                case GMRoomUI room:
                {
                    foreach (GMRInstance instance in room.allInstances.Where(IsApprovedRoomInstance))
                    {
                        EnqueueValidGmlAsset(ContextType.InstanceCreationCode, instance);
                    }
                } break;
                
                case GMExtension ext:
                {
                    for (Int32 i = 0; i < ext.files.Count; i++)
                    {
                        GMExtensionFile file = ext.files[i];
                        for (Int32 j = 0; j < file.functions.Count; j++)
                        {
                            GMExtensionFunction fn = file.functions[j];
                            // Null documentation or documentation made only of whitespace counts
                            // as undocumented.
                            Boolean hasDocumentation = !String.IsNullOrEmpty(fn.documentation?.Trim());
                            this.ExtensionFunctions[fn.name] = new GMExtensionFunctionContext(fn, this, hasDocumentation);
                        }

                        for (Int32 j = 0; j < file.constants.Count; j++)
                        {
                            GMExtensionConstant constant = file.constants[j];
                            this.ExtensionConstants[constant.name] = constant;
                        }
                    }
                } break;
                
                default:
                    return;
            }
            
            this.Contexts.AddRange(contexts);
            
            // Skipped during the initial load, where surpressParsing is set, and during an import,
            // after which Project_OnPostImport requests a single parse.
            if (!this.surpressParsing && !ProjectInfo.Importing)
            {
                this.Contexts.Rediscover(contexts);
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs once after an import batch, covering the parses that Resource_OnAdd skipped while
    /// importing.
    /// </summary>
    private void Project_OnPostImport(Object? _sender, String? _property)
    {
        FeatherRuntime.ParseProject(true);
    }
    
    /// <summary>
    /// Every accepted resource watches "name" and "document" and its refresh event. Objects, rooms,
    /// UI rooms, timelines and extensions add watchers for the lists whose handlers add or drop
    /// contexts; an extension watches "*", so any property change rebuilds the extension maps.
    /// </summary>
    private void HookResourceModificationWatch(ResourceBase resource)
    {
        resource.StartWatchingForChange(this.Resource_NameChanged, "name");
        resource.StartWatchingForChange(this.Resource_DocumentChanged, "document");
        resource.OnRefreshed += this.Resource_OnRefreshed;

        if (resource is GMObject)
        {
            resource.StartWatchingForChange(this.Resource_EventListChanged, "eventList");
            resource.StartWatchingForChange(this.Resource_ObjectPropertiesChanged, "properties");
            resource.StartWatchingForChange(this.Resource_ObjectPropertiesChanged, "parentObjectId");
        }
        
        if (resource is GMRoom)
        {
            resource.StartWatchingForChange(this.Resource_InstanceCreationOrderChanged, "instanceCreationOrder");
        }

        if (resource is GMRoomUI)
        {
            resource.StartWatchingForChange(this.Resource_InstanceCreationOrderChanged, "allInstances");
        }

        if (resource is GMTimeline)
        {
            resource.StartWatchingForChange(this.Resource_MomentListChanged, "momentList");
        }

        if (resource is GMExtension)
        {
            resource.StartWatchingForChange(this.Resource_ExtensionFilesChanged, "*");
        }
    }
    
    /// <summary>
    /// Stops every watcher any resource type could carry, regardless of the actual type, including
    /// the instance name watcher that Resource_InstanceCreationOrderChanged attaches. It has to
    /// stay in step with HookResourceModificationWatch.
    /// </summary>
    private void UnhookResourceModificationWatch(ResourceBase resource)
    {
        resource.StopWatchingForChange(this.Resource_NameChanged, "name");
        resource.StopWatchingForChange(this.Resource_OnRoomInstanceNameChanged, "name");
        resource.StopWatchingForChange(this.Resource_DocumentChanged, "document");
        resource.OnRefreshed -= this.Resource_OnRefreshed;
        
        resource.StopWatchingForChange(this.Resource_EventListChanged, "eventList");
     
        resource.StopWatchingForChange(this.Resource_ObjectPropertiesChanged, "properties");
        resource.StopWatchingForChange(this.Resource_ObjectPropertiesChanged, "parentObjectId");

        resource.StopWatchingForChange(this.Resource_InstanceCreationOrderChanged, "instanceCreationOrder");
        resource.StopWatchingForChange(this.Resource_InstanceCreationOrderChanged, "allInstances");
        
        resource.StopWatchingForChange(this.Resource_MomentListChanged, "momentList");
        resource.StopWatchingForChange(this.Resource_ExtensionFilesChanged, "*");
    }

    /// <summary>
    /// Ignores changes reported by filesystem-link objects. Otherwise it clears both maps and
    /// refills them from every extension in the project, so deleted functions and constants drop
    /// out; on duplicate names the last one visited wins.
    /// </summary>
    private void Resource_ExtensionFilesChanged(Object? sender, String? _property)
    {
        try
        {
            if (sender is GMExtensionFile.GMExtensionFile_FilesystemLink)
                return;
            
            this.ExtensionFunctions.Clear();
            this.ExtensionConstants.Clear();
            
            foreach (ResourceBase resource in this.GMProject.GetResourcesByType<GMExtension>())
            {
                foreach (GMExtensionFile file in ((GMExtension)resource).files)
                {
                    foreach (GMExtensionFunction fn in file.functions)
                    {
                        Boolean hasDocumentation = !String.IsNullOrEmpty(fn.documentation?.Trim());
                        this.ExtensionFunctions[fn.name] = new GMExtensionFunctionContext(fn, this, hasDocumentation);
                    }

                    foreach (GMExtensionConstant constant in file.constants)
                    {
                        this.ExtensionConstants[constant.name] = constant;
                    }
                }
            }
            
            if (!this.surpressParsing)
            {
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Diffs the timeline's moments against Contexts. Added are moments whose evnt has no context
    /// yet. Removed are Moment contexts whose container appears in no timeline's moment list; the
    /// sender is appended to the search in case the project query does not return it. This path
    /// requests a non-mandatory ParseProject(false).
    /// </summary>
    private void Resource_MomentListChanged(Object? sender, String? _property)
    {
        try
        {
            if (sender is not GMTimeline container)
                return;

            List<GMMoment> added = container.momentList.Where(x => !this.Contexts.Contains(x.evnt)).ToList();
            List<GMTimeline> timelines = this.GMProject.GetResourcesByType<GMTimeline>().Append(container).ToList();
            List<ResourceContext> removed = this.Contexts.Where(x => 
                    x.Type == ContextType.Moment && 
                    timelines.All(t => t.momentList.All(y => !ReferenceEquals(y.evnt, x.Container))))
                .ToList();

            foreach (ResourceContext context in removed)
            {
                this.Contexts.Remove(context);
            }
            
            this.Contexts.AddRange(added.Select(x => new ResourceContext(ContextType.Moment, x.evnt, this)));

            if (added.Count > 0 || removed.Count > 0)
            {
                FeatherRuntime.ParseProject(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Accepts a GMRoom or a GMRoomUI; any other sender returns without changes. Added are
    /// instances with no context yet; removed are instance contexts owned by this room whose
    /// instance is no longer in it.
    /// </summary>
    private void Resource_InstanceCreationOrderChanged(Object? sender, String? _property)
    {
        try
        {
            List<GMRInstance> allInstances;
            if (sender is GMRoom container)
            {
                allInstances = container.AllInstances().ToList();
            }
            else if (sender is GMRoomUI uiContainer)
            {
                allInstances = uiContainer.allInstances.ToList();
            }
            else
            {
                return;
            }
            
            ResourceBase containerResource = (ResourceBase)sender;
            List<GMRInstance> added = allInstances.Where(x => !this.Contexts.Contains(x)).ToList();
            List<ResourceContext> removed = this.Contexts.Where(x => 
                    x.Type == ContextType.InstanceCreationCode && 
                    ReferenceEquals(((GMRInstance)x.Container).OwnerResource, containerResource) && 
                    allInstances.All(y => !ReferenceEquals(y, x.Container)))
                .ToList();
            
            // The name watcher goes onto every new instance before the approval filter, so an
            // instance rejected now can still get a context later when a rename makes it pass.
            for (Int32 i = 0; i < added.Count; i++)
            {
                ((ResourceBase)added[i]).StartWatchingForChange(this.Resource_OnRoomInstanceNameChanged, "name");
            }

            for (Int32 i = 0; i < removed.Count; i++)
            {
                ResourceContext context = removed[i];
                context.Container.StopWatchingForChange(this.Resource_OnRoomInstanceNameChanged, "name");
                this.Contexts.Remove(context);
            }
            
            // Only approved instances receive contexts; the rejected ones keep the name watcher
            // attached above.
            added.RemoveAll(x => !this.IsApprovedRoomInstance(x));
            
            this.Contexts.AddRange(added.Select(x => new ResourceContext(ContextType.InstanceCreationCode, x, this)));

            if (added.Count > 0 || removed.Count > 0)
            {
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Adds a context when a renamed instance now passes IsApprovedRoomInstance. With
    /// IgnoreAutogeneratedRoomInstanceNames on, renaming "inst_1A2B" to "inst_door" adds it. A
    /// rename never removes an existing context.
    /// </summary>
    private void Resource_OnRoomInstanceNameChanged(Object? sender, String? property)
    {
        try
        {
            if (sender is not GMRInstance instance)
                return;

            if (this.IsApprovedRoomInstance(instance) && !this.Contexts.Contains(instance))
            {
                this.Contexts.Add(new ResourceContext(ContextType.InstanceCreationCode, instance, this));
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Added are this object's events with no Event context; removed are Event contexts whose
    /// container's parent is this object but which are no longer in eventList.
    /// </summary>
    private void Resource_EventListChanged(Object? sender, String? _property)
    {
        try
        {
            if (sender is not GMObject container)
                return;

            List<GMEvent> added = container.eventList.Where(x => !this.Contexts.Any(y => y.Type == ContextType.Event && ReferenceEquals(y.Container, x))).ToList();
            List<ResourceContext> removed = 
                this.Contexts.Where(x => 
                        x.Type == ContextType.Event && 
                        ReferenceEquals(x.Container.parent, container) && 
                        container.eventList.All(y => !ReferenceEquals(y, x.Container)))
                    .ToList();

            foreach (ResourceContext context in removed)
            {
                this.Contexts.Remove(context);
            }
            
            this.Contexts.AddRange(added.Select(x => new ResourceContext(ContextType.Event, x, this)));

            if (added.Count > 0 || removed.Count > 0)
            {
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Property or parent changes re-parse only the object's own context; an object without a
    /// context is ignored.
    /// </summary>
    private void Resource_ObjectPropertiesChanged(Object? sender, String? property)
    {
        try
        {
            if (sender is not GMObject container)
                return;
            
            ResourceContext resource = this.Contexts[container];
            if (resource is null)
                return;
            
            FeatherRuntime.ParseContext(resource);
        }
        catch { }
    }

    private void Resource_NameChanged(Object? sender, String? _property)
    {
        try
        {
            // Returns for senders that are not tracked resources and for name notifications where
            // the name did not actually change.
            if (sender is not ResourceBase resource || !this.ResourceNames.TryGetValue(resource, out String? oldName) || resource.name == oldName)
                return;
            
            // This is the context from before the remove and re-add; it is fetched again below
            // once the new one exists.
            ResourceContext context = this.Contexts[resource];

            // Avoid multiple parse calls, Resource_OnAdd will call one if needed
            Boolean _ss = this.surpressParsing;
            try
            {
                this.surpressParsing = true;
                // Remove then add under suppression rebuilds the contexts, watchers and stored
                // name under the new name without either call starting a parse.
                this.Resource_OnRemove(resource);
                Resource_OnAdd(resource);
            }
            finally
            {
                this.surpressParsing = _ss;
            }

            if (FeatherRuntime.Settings.RefactorAssetNamesOnRename)
            {
                context = this.Contexts[resource];
                if (context is not null)
                    FeatherRuntime.ParseContext(context);
                    
                // The queued job stages a rename of the old asset name to the new one. For a
                // script that also declares a function with the old name, it stages a second
                // rename of that function. Nothing is committed unless every stage that was
                // attempted exists and reports success. For example, renaming scr_a to scr_b when
                // scr_a declares function scr_a commits both rewrites or neither.
                FeatherRuntime.EnqueueJob(_ =>
                {
                    RewriteStage? renameStage = null;
                    RewriteStage? renameFunctionStage = null;
                    String newName = resource.name;
                    context = this.Contexts.GetModernReference(context);
                    renameStage = RewriteEngine.Stage(new RenameIdentifierRewriter(new GmlVariable(oldName, new GmlType(eGmlType.Asset, resource.resourceType), context), newName, new Dictionary<String, ResourceBase>
                    {
                        [oldName] = resource
                    }));
                    
                    if (resource is GMScript script && this.Contexts.TryGetNamedFunction(oldName, out ResourceContext functionContext))
                    {
                        renameFunctionStage = RewriteEngine.Stage(new RenameIdentifierRewriter(new GmlVariable(oldName, new GmlType(eGmlType.Function, functionContext), functionContext), newName, new Dictionary<String, ResourceBase>
                        {
                            [oldName] = resource
                        }));

                        if (renameFunctionStage is null || !renameFunctionStage.Status)
                        {
                            renameStage = renameFunctionStage = null;
                        }
                    }

                    if (renameStage is null || !renameStage.Status)
                    {
                        renameStage = renameFunctionStage = null;
                    }
                    
                    renameStage?.Commit();
                    renameFunctionStage?.Commit();
                });
            }
            else
            {
                // Without refactoring, other code still using the old name is re-analysed by a
                // full project parse.
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Always drops the cached file contents for the resource; an immediate re-parse of its context
    /// happens only in the LSP environment.
    /// </summary>
    private void Resource_DocumentChanged(Object? sender, String? _property)
    {
        try
        {
            if (sender is not ResourceBase resource)
                return;
            
            FeatherRuntime.HACK_FileCache_Remove(resource);
            if (FeatherRuntime.IsLspEnvironment)
            {
                ResourceContext context = this.Contexts[resource];
                if (context is not null)
                {
                    FeatherRuntime.ParseContext(context);
                }
            }
        }
        catch { }
    }
    
    /// <summary>
    /// Unlike a document change, a refresh re-parses the resource's context in every environment.
    /// </summary>
    private void Resource_OnRefreshed(Object sender)
    {
        try
        {
            if (sender is not ResourceBase resource)
                return;
            
            FeatherRuntime.HACK_FileCache_Remove(resource);
            ResourceContext context = this.Contexts[resource];
            if (context is not null)
            {
                FeatherRuntime.ParseContext(context);
            }
        }
        catch { }
    }

    /// <summary>
    /// Untracked resources are ignored. It sets surpressParsing, which stops a running ParseAll
    /// loop, then waits for that parse to finish. Once the parse is done it clears diagnostics and
    /// drops the name, context, watchers and any extension entries. The finally block restores the
    /// previous flag, and a parse is requested only if the flag was not already set by a caller
    /// such as Resource_NameChanged.
    /// </summary>
    private void Resource_OnRemove(ResourceBase? resource)
    {
        try
        {
            if (resource is null || !this.ResourceNames.ContainsKey(resource))
                return;
            
            Boolean _ss = this.surpressParsing;
            try
            {
                this.surpressParsing = true;
                DateTime startTime = DateTime.UtcNow;

                // Busy-waits without sleeping; after 250 ms it gives up. The return still runs the
                // finally block, the resource stays tracked, and no parse is requested.
                while (this.isProjectParsing)
                {
                    if ((DateTime.UtcNow - startTime).TotalMilliseconds > 250)
                    {
                        return;
                    }
                }
                
                ResourceContext? context = this.Contexts[resource];
                if (context is not null)
                {
                    FeatherRuntime.ClearDiagnostics(context);
                }
                
                this.ResourceNames.Remove(resource);
                this.Contexts.Remove(resource);
                this.UnhookResourceModificationWatch(resource);

                if (resource is GMExtension ext)
                {
                    foreach (GMExtensionFile file in ext.files)
                    {
                        foreach (GMExtensionFunction fn in file.functions)
                        {
                            this.ExtensionFunctions.Remove(fn.name);
                        }

                        foreach (GMExtensionConstant constant in file.constants)
                        {
                            this.ExtensionConstants.Remove(constant.name);
                        }
                    }
                }
            }
            finally
            {
                this.surpressParsing = _ss;
            }

            if (!this.surpressParsing)
            {
                FeatherRuntime.ParseProject(true);
            }
        }
        catch { }
    }

    /// <summary>
    /// Marks every script-owning context dirty and reruns discovery on it, so code excluded or
    /// included by the new configuration is found again. It then re-registers all contexts with the
    /// walker and requests a full parse. A snapshot of Contexts is iterated.
    /// </summary>
    private void ActiveConfig_OnChange(String _config)
    {
        FeatherRuntime.SetAnalysisProgress(0f);
        
        foreach (ResourceContext context in this.Contexts.ToList())
        {
            if (context.OwnsScript)
            {
                context.SetDirty();
                var discovery = new GmlCompilerDiscovery(context, true);
                context.Visit(discovery);
            }
        }

        FeatherRuntime.SetAnalysisProgress(0.15f);
        this.Dependencies.AddRange(this.Contexts);
        FeatherRuntime.ParseProject(true);
    }
    
    #region Factory
    
    /// <summary>
    /// Returns null for a null project or when the runtime is disabled. Otherwise it opens the
    /// asset cache and builds the project on a long-running task. The project-level handlers are
    /// attached only after the build finishes, so the initial load does not pass through them.
    /// </summary>
    public static async Task<FeatherProject?> FromGMProject(GMProject gmProject)
    {
        if (gmProject is null || !FeatherRuntime.IsEnabled)
            return null;
        
        ProjectAssetCache.OpenProject(gmProject);
        FeatherProject? project = null;
        await Task.Factory.StartNew(() =>
        { 
            var diagStopwatch = Stopwatch.StartNew();
            project = FromGMProject_Internal(gmProject);
            diagStopwatch.Stop();
        }, TaskCreationOptions.LongRunning);

        gmProject.StartWatchingForChange(project.Project_OnPostImport, "PostImportResources");
        gmProject.OnResourceAdded += project.Resource_OnAdd;
        gmProject.OnResourceRemoved += project.Resource_OnRemove;
        gmProject.OnActiveConfigChanged += project.ActiveConfig_OnChange;
        
        return project;
    }

    /// <summary>
    /// Only contexts that own a script are reported, and exceptions thrown by subscribers are
    /// swallowed.
    /// </summary>
    internal void DispatchOnContextParsed(ResourceContext resourceContext)
    {
        try
        {
            if (!resourceContext.OwnsScript)
                return;
            
            this.OnContextParsed?.Invoke(resourceContext);
        }
        catch { }
    }

    private Boolean IsApprovedRoomInstance(GMRInstance instance)
    {
        if (FeatherRuntime.Settings.IgnoreRoomInstances)
            return false;
        
        if (instance.hasCreationCode)
            return true;

        if (FeatherRuntime.Settings.IgnoreAutogeneratedRoomInstanceNames)
        {
            String name = instance.name;
            if (!name.StartsWith("inst_"))
                return true;

            name = name["inst_".Length..];
            for (Int32 i = 0; i < name.Length; i++)
            {
                Char c = name[i];
                if (!(Char.IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                    return true;
            }

            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Builds one project with parsing suppressed, then parses it once. A non-prefab project first
    /// builds each prefab project recursively, with prefabs never recursing further, and adds the
    /// prefab contexts to its own walker. Prefab projects get no project-level event handlers.
    /// Progress covers 0 to 0.15 for prefabs and 0.15 to 0.30 for resources; resource 100 of 200
    /// reports 0.225.
    /// </summary>
    internal static FeatherProject FromGMProject_Internal(GMProject gmProject)
    {
        List<ResourceBase> resources = gmProject.GetResources(ContainerSorting.None).ToList();
        var project = new FeatherProject(gmProject, resources.Count);
        // Keeps Resource_OnAdd from requesting a parse per resource; it is cleared before ParseAll
        // because ParseAll returns at once while it is set.
        project.surpressParsing = true;
        
        FeatherRuntime.SetAnalysisProgress(0.0f);
        
        if (!gmProject.IsPrefabProject())
        {
            ImmutableArray<GMProject> prefabs = gmProject.PrefabProjects();
            for (Int32 i = 0; i < prefabs.Length; i++)
            {
                GMProject prefab = prefabs[i];
                FeatherRuntime.SetAnalysisProgress((Single)i / prefabs.Length * 0.15f);
                FeatherProject prefabProject = FromGMProject_Internal(prefab);

                project.Prefabs.Add(prefabProject);
                project.Dependencies.AddRange(prefabProject.Contexts);
            }
        }
        
        FeatherRuntime.SetAnalysisProgress(0.15f);
        for (Int32 i = 0; i < resources.Count; i++)
        {
            FeatherRuntime.SetAnalysisProgress((Single)i / resources.Count * 0.15f + 0.15f);
            project.Resource_OnAdd(resources[i]);
        }

        project.Dependencies.AddRange(project.Contexts);
        project.surpressParsing = false;
        
        project.ParseAll(true, CancellationToken.None);
        return project;
    }
    
    #endregion
}
