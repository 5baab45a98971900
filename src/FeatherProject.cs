/*
 * Builds and maintains the analysis model of a GameMaker project: one parse context per piece of
 * GML, plus tables of macros, enums and extension functions and constants that can also reach into
 * prefab projects. FromGMProject creates the model on a long-running task through
 * CreateFromGMProject, which registers every resource through Resource_OnAdd while parsing is
 * suppressed and then runs ParseAll in dependency order. After that, project and per-resource
 * change handlers add or remove contexts and request reparses. The surpressParsing and
 * isProjectParsing flags are shared by all these paths to keep nested handlers from starting
 * parses and to let removals wait out a running parse.
 */
using Feather.Logic;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Resources;

namespace DalroMex.Feather {
	public sealed class FeatherProject {
		/// <summary>
		/// While true, ParseAll returns at once or stops between contexts, and the change handlers
		/// skip their ParseProject requests; creation, rename and removal set it around batches of
		/// work.
		/// </summary>
		private bool surpressParsing = false;
		/// <summary>
		/// True only for the duration of ParseAll; Resource_OnRemove polls it before touching
		/// Contexts.
		/// </summary>
		private bool isProjectParsing = false;
		/// <summary>
		/// Re-entrancy guard for ActiveConfig_OnChange.
		/// </summary>
		private bool isConfigChanging = false;
		/// <summary>
		/// Name each registered resource had when it was added. Resource_NameChanged compares
		/// against it to detect a real rename, and Resource_OnRemove treats presence here as "this
		/// resource is registered".
		/// </summary>
		private readonly Dictionary<ResourceBase, String> resourceNames;
		/// <summary>
		/// Resource type names that Resource_OnAdd accepts; every other resource is ignored.
		/// </summary>
		private readonly HashSet<string> primaryResourceTypes;

		public GMProject GMProject { get; }
		public ResourceContextCollection Contexts { get; }
		public List<FeatherProject> Prefabs { get; }
		public NestedAssetDictionary<string, GmlMacro> Macros { get; }
		public NestedAssetDictionary<string, ResourceContext> Enums { get; }
		public Dictionary<string, HashSet<string>> FunctionParentContexts { get; }
		public NestedAssetDictionary<string, GMExtensionFunctionContext> ExtensionFunctions { get; }
		public NestedAssetDictionary<string, GMExtensionConstant> ExtensionConstants { get; }
		public List<ProjectLintMessageDirective> Directives { get; }
		/// <summary>
		/// Struct context named "global" with no container resource.
		/// </summary>
		public ResourceContext Global { get; }
		/// <summary>
		/// Decides the order in which contexts are parsed; contexts must be added to it before an
		/// order that includes them can be resolved.
		/// </summary>
		public DependencyWalker Dependencies { get; }
		/// Fancy word for "has it changed"
		public int Version { get; private set; }

		public delegate void DelOnParseAllComplete(object sender);
		public event DelOnParseAllComplete OnParseAllComplete;

		public delegate void DelOnContextParsed(ResourceContext context);
		public event DelOnContextParsed OnContextParsed;


		/// <summary>
		/// The capacity hint, usually the project's resource count, presizes the context collection
		/// and the name and function-parent tables.
		/// </summary>
		private FeatherProject(GMProject gmProject, int capacity = 0) {
			this.GMProject = gmProject ?? throw new ArgumentNullException(nameof(gmProject));
			this.Contexts = new ResourceContextCollection(this, capacity);
			this.Prefabs = new List<FeatherProject>();
			this.resourceNames = new Dictionary<ResourceBase, string>(capacity);
			// Each nested dictionary gets a delegate that enumerates the matching dictionary of
			// every prefab project, so lookups can fall through to prefab contents.
			this.Macros = new NestedAssetDictionary<string, GmlMacro>(128, () => Prefabs.Select(x => x.Macros));
			this.Enums = new NestedAssetDictionary<string, ResourceContext>(128, () => Prefabs.Select(x => x.Enums));
			this.FunctionParentContexts = new Dictionary<string, HashSet<string>>(capacity);
			this.ExtensionFunctions = new NestedAssetDictionary<string, GMExtensionFunctionContext>(128, () => Prefabs.Select(x => x.ExtensionFunctions));
			this.ExtensionConstants = new NestedAssetDictionary<string, GMExtensionConstant>(128, () => Prefabs.Select(x => x.ExtensionConstants));
			this.Directives = new List<ProjectLintMessageDirective>();
			this.Global = new ResourceContext(ContextType.Struct, null, this, "global");
			this.Dependencies = new DependencyWalker(this);

			// Collects the names of resource types whose serialisation metadata marks them as
			// primary.
			this.primaryResourceTypes = new HashSet<string>(
				from x in SolbeTec.Resources.SerialiseInfo.MetaData().OfType<ResourceMetaData>()
				where x.isPrimary
				select x.name
			);

			//HACK: add GMRoomUI
			primaryResourceTypes.Add("GMRoomUI");
		}

		/// <summary>
		/// Undoes the four project subscriptions made in FromGMProject and the per-resource
		/// watches, then closes the asset cache opened for this project.
		/// </summary>
		public void Close() {
			GMProject.StopWatchingForChange(Project_OnPostImport, "PostImportResources");
			GMProject.OnResourceAdded -= Resource_OnAdd;
			GMProject.OnResourceRemoved -= Resource_OnRemove;
			GMProject.OnActiveConfigChanged -= ActiveConfig_OnChange;

			foreach (var resource in GMProject.GetResources(ContainerSorting.None, true))
				UnhookResourceModificationWatch(resource);

			ProjectAssetCache.CloseProject();
		}

		/// <summary>
		/// Progress runs from 0.15 to 1.0 across the ordered contexts; with 4 contexts, the third
		/// one (i = 2) reports 0.15 + 0.5 × 0.85 = 0.575. The finally block clears the parsing
		/// flag, reports 1.0 and raises OnParseAllComplete even after cancellation or an exception.
		/// </summary>
		public void ParseAll(bool mandatory, CancellationToken cancelToken) {
			if (this.surpressParsing)
				return;

			FeatherRuntime.SetAnalysisProgress(0.15f);

			try {
				this.isProjectParsing = true;
				this.Version++;
				// Refreshes discovery for every context before the dependency order is computed
				// from it.
				this.Contexts.Rediscover(this.Contexts);

				var contexts = this.Dependencies.ResolveDependencyOrder();
				// The loop also stops early if a removal or rename turns suppression on while it
				// runs.
				for (int i = 0; i < contexts.Count && !this.surpressParsing; i++) {
					FeatherRuntime.SetAnalysisProgress(0.15f + (i / (float)contexts.Count) * 0.85f);

					cancelToken.ThrowIfCancellationRequested();
					contexts[i].Parse(mandatory);
				}

				// Directives may filter messages across other contexts, so affected contexts are
				// parsed again after the main pass.
				this.ReparseDirectiveAffectedContexts();

			} finally {
				this.isProjectParsing = false;
				FeatherRuntime.SetAnalysisProgress(1.0f);
				this.OnParseAllComplete?.Invoke(this);
			}
		}

		/// <summary>
		/// Parses one context and the function contexts nested under it, optionally together with
		/// what it depends on, then raises OnContextParsed for it.
		/// </summary>
		public void ParseSingle(ResourceContext context, bool includeDependencies, CancellationToken cancelToken) {
			if (context == null)
				throw new ArgumentNullException(nameof(context));

			this.Version++;

			// Expand its open set
			List<ResourceContext> source = new List<ResourceContext> { context };
			{
				this.Contexts.Rediscover(source);
				// Depth-first walk that adds every nested function context, at any depth, to the
				// parse set after the root.
				var stack = new Stack<ResourceContext>();
				stack.Push(context);
				while (stack.Count > 0) {
					var current = stack.Pop();
					foreach (var item in current.Meta.Functions) {
						source.Add(item);
						stack.Push(item);
					}
				}
			}

			// Calculate search order
			List<ResourceContext> contexts;
			// With dependencies, the set is registered with the walker and the order is resolved
			// for the root; without them, the root and its nested functions are parsed in
			// discovery order.
			if (includeDependencies) {
				this.Dependencies.AddRange(source);
				contexts = this.Dependencies.ResolveDependencyOrderFor(context);
			}else {
				contexts = source;
			}

			// A null order parses nothing, skips the directive check and raises no event.
			if (contexts != null) {
				// Parse
				for (int i = 0; i < contexts.Count; i++) {
					cancelToken.ThrowIfCancellationRequested();
					contexts[i].Parse(true);
				}

				// Check if this context affects directives
				if (this.Directives.Any(x => x.Context == context))
					this.ReparseDirectiveAffectedContexts();

				this.DispatchOnContextParsed(context);
			}
		}

		/// <summary>
		/// Reparses the contexts whose view path matches a directive's path.
		/// </summary>
		public void ReparseDirectiveAffectedContexts() {
			var contexts = this.Contexts;
			// Works on a copy so directives added or removed by the parses below do not shift this
			// loop.
			var directives = new List<ProjectLintMessageDirective>(this.Directives);
			for (int i = 0; i < directives.Count; i++) {
				var directive = directives[i];
				// A directive with neither context nor directive reparses every context once and
				// ends the loop, since every context has then already been reparsed.
				if(directive.Context == null && directive.Directive == null) { 
					//HACKHACK: Unsure if directives should apply SECONDS AFTER parsing
					for (int j = 0; j < contexts.Count; j++) {
						contexts[j].Parse(true); 
					}
					break;
				}

				for (int j = 0; j < contexts.Count; j++) {
					var context = contexts[j];
					var viewpath = LintMessageDirective.GetViewPath(context.Container);
					if (directive.Directive.PathMatches(viewpath))
						context.Parse(true);
				}
			}
		}

		/// <summary>
		/// Scripts and events count as GML only when their code file path ends in "gml"; objects,
		/// timelines, room instances and rooms always count.
		/// </summary>
		private static bool IsGmlAsset(ResourceBase asset) {
			switch (asset) {
				case GMScript script: return script.GetScriptPath().EndsWith("gml");
				case GMEvent evnt: return evnt.GetCodePath().EndsWith("gml");
				case GMObject: return true;
				case GMTimeline: return true;
				case GMRInstance: return true;
				case GMRoom: return true;
				default: return false;
			}
		}

		/// <summary>
		/// Registers a primary resource: records its name, hooks change watches and creates a
		/// context for each GML piece it holds. Extensions create no contexts and instead fill the
		/// extension function and constant tables. Any exception is swallowed.
		/// </summary>
		private void Resource_OnAdd(ResourceBase resource) {
			try {
				if (resource == null) return;
				if (!primaryResourceTypes.Contains(resource.resourceType))
					return;

				this.resourceNames[resource] = resource.name;
				this.HookResourceModificationWatch(resource);

				var contexts = new List<ResourceContext>();
				// Wraps the container in a context of the given kind only if IsGmlAsset accepts
				// it.
				void EnqueueValidGmlAsset(ContextType type, ResourceBase container) {
					if (IsGmlAsset(container))
						contexts.Add(new ResourceContext(type, container, this));
				}

				switch (resource) {
					case GMScript script:
						EnqueueValidGmlAsset(ContextType.Script, script);
						break;

					case GMObject obj:
						EnqueueValidGmlAsset(ContextType.Object, obj);
						for (int i = 0; i < obj.eventList.Count; i++)
							EnqueueValidGmlAsset(ContextType.Event, obj.eventList[i]);
						break;

					case GMTimeline timeline:
						for (int i = 0; i < timeline.momentList.Count; i++)
							EnqueueValidGmlAsset(ContextType.Moment, timeline.momentList[i].evnt);
						break;

					case GMRoom room:
						EnqueueValidGmlAsset(ContextType.RoomCreationCode, room);
						// Only room instances that pass IsApprovedRoomInstance get a creation-code
						// context.
						foreach (var instance in room.AllInstances().Where(IsApprovedRoomInstance))
							EnqueueValidGmlAsset(ContextType.InstanceCreationCode, instance);
						break;

					case GMRoomUI roomUI:
						foreach (GMRInstance instance in roomUI.allInstances.Where(IsApprovedRoomInstance))
							EnqueueValidGmlAsset(ContextType.InstanceCreationCode, instance);
						break;

					case GMExtension extension:
						for (int j = 0; j < extension.files.Count; j++) {
							var file = extension.files[j];
							for (int k = 0; k < file.functions.Count; k++) {
								var function = file.functions[k];
								// An extension function is created with the erroring flag set when
								// its documentation holds non-whitespace text.
								bool erroring = !String.IsNullOrEmpty(function.documentation?.Trim());

								this.ExtensionFunctions[function.name] = new GMExtensionFunctionContext(function, this, erroring);
							}

							for (int k = 0; k < file.constants.Count; k++) {
								var constant = file.constants[k];
								this.ExtensionConstants[constant.name] = constant;
							}
						}
						break;


					default:
						// Unhandled primary types return here, after their name was recorded and
						// watches were hooked, without adding contexts.
						return;
				}

				this.Contexts.AddRange(contexts);
				// During an import no parse starts here; Project_OnPostImport requests one once
				// the import finishes.
				if (!surpressParsing && !ProjectInfo.Importing) {
					this.Contexts.Rediscover(contexts);
					FeatherRuntime.ParseProject(true);
				}
			} catch { }
		}

		/// <summary>
		/// Requests a mandatory project parse when the project reports the post-import step.
		/// </summary>
		private void Project_OnPostImport(object _sender, string _property) {
			FeatherRuntime.ParseProject(true);
		}

		/// <summary>
		/// Subscribes the handlers that apply to this resource's type. Extensions watch every
		/// property ("*") so that any change rebuilds the extension tables.
		/// </summary>
		private void HookResourceModificationWatch(ResourceBase resource) {
			resource.StartWatchingForChange(Resource_NameChanged, "name");
			resource.StartWatchingForChange(Resource_DocumentChanged, "document");
			resource.OnRefreshed += Resource_OnRefreshed;

			if (resource is GMObject) {
				resource.StartWatchingForChange(Resource_EventListChanged, "eventList");
				resource.StartWatchingForChange(Resource_ObjectPropertiesChanged, "properties");
				resource.StartWatchingForChange(Resource_ObjectPropertiesChanged, "parentObjectId");
			}

			if (resource is GMRoom) {
				resource.StartWatchingForChange(Resource_InstanceCreationOrderChanged, "instanceCreationOrder");
			}

			if (resource is GMRoomUI) {
				resource.StartWatchingForChange(Resource_InstanceCreationOrderChanged, "allInstances");
			}

			if (resource is GMTimeline) {
				resource.StartWatchingForChange(Resource_MomentListChanged, "momentList");
			}

			if (resource is GMExtension) {
				resource.StartWatchingForChange(Resource_ExtensionFilesChanged, "*");
			}
		}

		/// <summary>
		/// Removes every handler whatever the resource's type, including the room-instance name
		/// watch that Resource_InstanceCreationOrderChanged adds.
		/// </summary>
		private void UnhookResourceModificationWatch(ResourceBase resource) {
			resource.StopWatchingForChange(Resource_NameChanged, "name");
			resource.StopWatchingForChange(Resource_OnRoomInstanceNameChanged, "name");
			resource.StopWatchingForChange(Resource_DocumentChanged, "document");
			resource.OnRefreshed -= Resource_OnRefreshed;
			resource.StopWatchingForChange(Resource_EventListChanged, "eventList");
			resource.StopWatchingForChange(Resource_ObjectPropertiesChanged, "properties");
			resource.StopWatchingForChange(Resource_ObjectPropertiesChanged, "parentObjectId");
			resource.StopWatchingForChange(Resource_InstanceCreationOrderChanged, "instanceCreationOrder");
			resource.StopWatchingForChange(Resource_InstanceCreationOrderChanged, "allInstances");
			resource.StopWatchingForChange(Resource_MomentListChanged, "momentList");
			resource.StopWatchingForChange(Resource_ExtensionFilesChanged, "*");

		}

		/// <summary>
		/// Rebuilds the top-level extension tables from every extension in the project instead of
		/// patching entries for the one that changed.
		/// </summary>
		private void Resource_ExtensionFilesChanged(object sender, String _property) {
			try {
				// Changes raised by filesystem-link entries are ignored.
				if (sender is GMExtensionFile.GMExtensionFile_FilesystemLink)
					return;

				this.ExtensionFunctions.ClearTopLevel();
				this.ExtensionConstants.ClearTopLevel();

				foreach (var resource in GMProject.GetResourcesByType<GMExtension>()) {
					var extension = (GMExtension)resource;
					foreach (var file in extension.files) {
						foreach (var function in file.functions) {
							bool erroring = !String.IsNullOrEmpty(function.documentation?.Trim());
							this.ExtensionFunctions[function.name] = new GMExtensionFunctionContext(function, this, erroring);
						}
						foreach (var constant in file.constants)
							this.ExtensionConstants[constant.name] = constant;
					}
				}

				if (!surpressParsing) FeatherRuntime.ParseProject(true);
			} catch { }
		}

		/// <summary>
		/// Keeps moment contexts in step with the timelines and requests a non-mandatory parse only
		/// if something was added or removed.
		/// </summary>
		private void Resource_MomentListChanged(object sender, String _property) {
			try {
				if (!(sender is GMTimeline resource)) return;

				var missing = resource.momentList.Where(x => !this.Contexts.Contains(x.evnt)).ToList();
				// Stale moment contexts are found across all timelines in the project, not only
				// the sender: a context is dropped when no timeline still holds its event.
				var unknown = this.Contexts
					.Where(x => x.Type == ContextType.Moment)
					.Where(x => !GMProject.GetResourcesByType<GMTimeline>().Any(t => t.momentList.Any(y => y.evnt == x.Container)))
					.ToList();

				foreach (var context in unknown)
					this.Contexts.Remove(context);

				this.Contexts.AddRange(missing.Select(x => x.evnt).Select(x => new ResourceContext(ContextType.Moment, x, this)));

				if (missing.Count > 0 || unknown.Count > 0) {
					FeatherRuntime.ParseProject(false);
				}
			} catch { }
		}

		/// <summary>
		/// Keeps instance creation-code contexts in step with a room or room UI; stale contexts are
		/// limited to instances owned by the sender.
		/// </summary>
		private void Resource_InstanceCreationOrderChanged(object sender, String _property) {
			try {
				List<GMRInstance> allInstances;

				if (sender is GMRoom room)
					allInstances = room.AllInstances().ToList();
				else if (sender is GMRoomUI roomUI)
					allInstances = roomUI.allInstances.ToList();
				else
					return;

				var resource = sender as ResourceBase;
				var missing = allInstances.Where(x => !this.Contexts.Contains(x)).ToList();
				var unknown = this.Contexts
					.Where(x => x.Type == ContextType.InstanceCreationCode)
					.Where(x => ((GMRInstance)x.Container).OwnerResource == resource)
					.Where(x => !allInstances.Any(y => y == x.Container))
					.ToList();

				// Every new instance gets a name watch, approved or not, so a later rename that
				// makes it approved can add its context.
				foreach (var item in missing)
					item.StartWatchingForChange(this.Resource_OnRoomInstanceNameChanged, "name");

				foreach (var context in unknown) {
					context.Container.StopWatchingForChange(Resource_OnRoomInstanceNameChanged, "name");
					this.Contexts.Remove(context);
				}


				// Unapproved instances are filtered out only after the watches are attached; the
				// parse decision uses the filtered count.
				missing.RemoveAll(x => !IsApprovedRoomInstance(x));
				this.Contexts.AddRange(missing.Select(x => new ResourceContext(ContextType.InstanceCreationCode, x, this)));

				if (missing.Count > 0 || unknown.Count > 0) {
					FeatherRuntime.ParseProject(true); 
				}
			} catch { }
		}

		/// <summary>
		/// Only adds a context; an instance whose rename makes it unapproved keeps any context it
		/// already has.
		/// </summary>
		private void Resource_OnRoomInstanceNameChanged(object sender, String property) {
			try {
				if (!(sender is GMRInstance resource))
					return;

				if (IsApprovedRoomInstance(resource) && !this.Contexts.Contains(resource)) {
					this.Contexts.Add(new ResourceContext(ContextType.InstanceCreationCode, resource, this));
					FeatherRuntime.ParseProject(true);
				}
			} catch { }
		}

		private void Resource_EventListChanged(object sender, String _property) {
			try {
				if (sender is not GMObject resource) return;

				// Missing events are matched against Event contexts only; stale ones are Event
				// contexts whose parent is this object but that have left its event list.
				var missing = resource.eventList.Where(x => !this.Contexts.Any(y => y.Type == ContextType.Event && y.Container == x)).ToList();
				var unknown = this.Contexts
					.Where(x => x.Type == ContextType.Event)
					.Where(x => x.Container.parent == resource)
					.Where(x => !resource.eventList.Any(y => y == x.Container))
					.ToList();

				foreach (var context in unknown)
					this.Contexts.Remove(context);

				this.Contexts.AddRange(missing.Select(x => new ResourceContext(ContextType.Event, x, this)));

				if (missing.Count > 0 || unknown.Count > 0) {
					FeatherRuntime.ParseProject(true);
				}
			} catch { }
		}

		/// <summary>
		/// Property or parent-object changes reparse only the object's own context, if it has one.
		/// </summary>
		private void Resource_ObjectPropertiesChanged(object sender, String property) {
			try {
				if (!(sender is GMObject resource))
					return;

				var context = this.Contexts[resource];
				if (context == null)
					return;

				FeatherRuntime.ParseContext(context);
			} catch { }
		}

		/// <summary>
		/// Handles a rename by removing and re-adding the resource under suppression, so the
		/// context and recorded name are rebuilt without intermediate parses. Then either
		/// identifier references are rewritten in a queued job, or a full parse is requested.
		/// </summary>
		private void Resource_NameChanged(object sender, String _property) {
			try {
				var resource = sender as ResourceBase;
				if (resource == null) return;
				if (!resourceNames.TryGetValue(resource, out string oldName))
					return;
				// A notification that leaves the name unchanged is ignored.
				if (resource.name == oldName)
					return;

				var context = this.Contexts[resource];
				bool oldsuppress = this.surpressParsing;
				try {
					this.surpressParsing = true;

					this.Resource_OnRemove(resource);
					this.Resource_OnAdd(resource);

				} finally {
					this.surpressParsing = oldsuppress;
				}

				// The context is fetched again because the remove and add replaced it; it is
				// parsed before the rewrite job is queued.
				if (FeatherRuntime.Settings.RefactorAssetNamesOnRename) {
					context = this.Contexts[resource];
					if (context != null)
						FeatherRuntime.ParseContext(context);


					FeatherRuntime.EnqueueJob(_ => {
						RewriteStage? assetStage = null;
						RewriteStage? functionStage = null;
						var name = resource.name;
						// The captured context is exchanged for its current equivalent, since
						// contexts may be replaced again before the job runs.
						context = Contexts.GetModernReference(context);
						assetStage = RewriteEngine.Stage(new RenameIdentifierRewriter(new GmlVariable(oldName, new GmlType(eGmlType.Asset, resource.resourceType), context), name, new Dictionary<string, ResourceBase> { [oldName] = resource }));
						// A renamed script that also names a function gets a second rewrite for
						// function references. If either stage is missing or reports failure, both
						// are discarded, so either both commit or neither does.
						if (resource is GMScript && this.Contexts.TryGetNamedFunction(oldName, out var functionContext)) {
							functionStage = RewriteEngine.Stage(new RenameIdentifierRewriter(new GmlVariable(oldName, new GmlType(eGmlType.Function, functionContext), functionContext), name, new Dictionary<string, ResourceBase> { [oldName] = resource }));
							if (functionStage is null || !functionStage.Status) {
								assetStage = null;
								functionStage = null;
							}
						}
						if (assetStage is null || !assetStage.Status) {
							assetStage = null;
							functionStage = null;
						}

						assetStage?.Commit();
						functionStage?.Commit();
					});
				} else {
					FeatherRuntime.ParseProject(true);
				}

			} catch { }
		}

		/// <summary>
		/// Drops the cached file contents for the resource; the context is reparsed here only in
		/// the LSP environment.
		/// </summary>
		private void Resource_DocumentChanged(object sender, String _property) {
			try {
				if (sender is not ResourceBase resource) return;
				FeatherRuntime.HACK_FileCache_Remove(resource);

				if (FeatherRuntime.IsLspEnvironment) {
					var context = this.Contexts[resource];
					if (context != null)
						FeatherRuntime.ParseContext(context);
				}
			} catch { }
		}

		/// <summary>
		/// Drops the cached file contents and reparses the resource's context if it has one.
		/// </summary>
		private void Resource_OnRefreshed(object sender) {
			try {
				if (!(sender is ResourceBase resource))
					return;

				FeatherRuntime.HACK_FileCache_Remove(resource);

				var context = this.Contexts[resource];
				if (context != null)
					FeatherRuntime.ParseContext(context);

			} catch { }
		}

		/// <summary>
		/// Unregisters a resource: clears its diagnostics, forgets its name, removes its contexts
		/// and watches, and for an extension removes its function and constant names. Unregistered
		/// resources are ignored.
		/// </summary>
		private void Resource_OnRemove(ResourceBase resource) {
			try {
				if (resource == null) return;
				if (!resourceNames.ContainsKey(resource))
					return;

				bool oldsuppress = this.surpressParsing;
				try {
					this.surpressParsing = true;

					// Wait until we're not parsing.
					var timeOut = DateTime.UtcNow;
					// Polls for up to 250 ms for a running ParseAll to finish; if it is still
					// running, the method returns without removing anything, and the finally block
					// restores suppression.
					while (isProjectParsing) {
						// Abort if we exceed timeout
						if ((DateTime.UtcNow - timeOut).TotalMilliseconds > 250)
							return;
					}


					var context = this.Contexts[resource];
					if (context != null)
						FeatherRuntime.ClearDiagnostics(context);


					resourceNames.Remove(resource);
					this.Contexts.Remove(resource);
					this.UnhookResourceModificationWatch(resource);

					if (resource is GMExtension extension) {
						foreach (var file in extension.files) {
							foreach (var function in file.functions)
								this.ExtensionFunctions.Remove(function.name);

							foreach (var constant in file.constants)
								this.ExtensionConstants.Remove(constant.name);
						}
					}

				} finally {
					this.surpressParsing = oldsuppress;
				}

				// Parses only if suppression was off on entry; when called from
				// Resource_NameChanged, the outer suppression skips this parse.
				if (!surpressParsing) FeatherRuntime.ParseProject(true);
			} catch { }
		}

		/// <summary>
		/// Rediscovers script-owning contexts under the new configuration, re-registers all
		/// contexts with the walker, then runs a mandatory full parse, reporting progress from 0.0
		/// to 0.15 before it.
		/// </summary>
		void ActiveConfig_OnChange(string _config) {
			if (isConfigChanging) return;
			this.isConfigChanging = true;

			FeatherRuntime.SetAnalysisProgress(0.0f);

			// Only script-owning contexts are marked dirty and rediscovered, functions included.
			// All contexts are then re-added to the dependency walker before the full parse.
			foreach (var context in Contexts.ToList()) {
				if (!context.OwnsScript)
					continue;

				context.SetDirty();
				var comp = new GmlCompilerDiscovery(context, true);
				context.Visit(comp);
			}

			FeatherRuntime.SetAnalysisProgress(0.15f);

			this.Dependencies.AddRange(Contexts);

			FeatherRuntime.ParseProject(mandatory: true);
			this.isConfigChanging = false;
		}

		/// <summary>
		/// Returns null when no project is given or the runtime is disabled. Otherwise it opens the
		/// asset cache, builds and parses the project off the calling thread, and only then
		/// attaches the four project-level handlers that Close later detaches.
		/// </summary>
		public static async Task<FeatherProject> FromGMProject(GMProject gmProject) {
			if (gmProject is null || !FeatherRuntime.IsEnabled)
				return null;
			ProjectAssetCache.OpenProject(gmProject);

			FeatherProject project = null;
			await Task.Factory.StartNew(() => {
				var sw = Stopwatch.StartNew();
				project = CreateFromGMProject(gmProject);
				sw.Stop();
			}, TaskCreationOptions.LongRunning);

			gmProject.StartWatchingForChange(project.Project_OnPostImport, "PostImportResources");
			gmProject.OnResourceAdded += project.Resource_OnAdd;
			gmProject.OnResourceRemoved += project.Resource_OnRemove;
			gmProject.OnActiveConfigChanged += project.ActiveConfig_OnChange;
			return project;
		}

		/// <summary>
		/// Only script-owning contexts are reported; exceptions from subscribers are swallowed.
		/// </summary>
		internal void DispatchOnContextParsed(ResourceContext resourceContext) {
			try {
				if (!resourceContext.OwnsScript)
					return;

				this.OnContextParsed?.Invoke(resourceContext);
			} catch { }
		}

		/// <summary>
		/// Decides whether a room instance gets a creation-code context. With the ignore-auto-names
		/// setting on and no creation code, "inst_1A2B" is all hex after the prefix and is
		/// rejected, while "inst_Player" has the non-hex 'P' and is accepted. A bare "inst_" has
		/// nothing left to check and is rejected.
		/// </summary>
		private bool IsApprovedRoomInstance(GMRInstance instance) {
			if (FeatherRuntime.Settings.IgnoreRoomInstances)
				return false;

			if (instance.hasCreationCode)
				return true;

			if (FeatherRuntime.Settings.IgnoreAutogeneratedRoomInstanceNames) {
				string name = instance.name;
				if (!name.StartsWith("inst_"))
					return true;

				name = name.Substring("inst_".Length);
				foreach (var item in name) {
					var isHex = Char.IsDigit(item) || (item >= 'a' && item <= 'f') || (item >= 'A' && item <= 'F');
					if (!isHex)
						return true;
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs with suppression on, so the per-resource Resource_OnAdd calls queue no parses.
		/// Prefab projects are built first by recursion, except inside a prefab project itself, and
		/// their contexts are added to this walker. Progress reports 0 to 0.15 for prefabs and 0.15
		/// to 0.30 for resources; suppression must be cleared before ParseAll, which otherwise
		/// returns at once.
		/// </summary>
		internal static FeatherProject CreateFromGMProject(GMProject gmProject) {
			var resources = gmProject.GetResources(ContainerSorting.None, true).ToList();
			var project = new FeatherProject(gmProject, resources.Count) { surpressParsing = true };
			FeatherRuntime.SetAnalysisProgress(0.0f);

			// Create prefab projects
			if (!gmProject.IsPrefabProject()) {
				var prefabProjects = gmProject.PrefabProjects();
				for (int j = 0; j < prefabProjects.Length; ++j) {
					var prefab = prefabProjects[j];
					FeatherRuntime.SetAnalysisProgress((j / (float)prefabProjects.Length) * 0.15f);

					var prefabFeatherProject = CreateFromGMProject(prefab);
					project.Prefabs.Add(prefabFeatherProject);
					project.Dependencies.AddRange(prefabFeatherProject.Contexts);
				}
			}

			FeatherRuntime.SetAnalysisProgress(0.15f);
			for (int i = 0; i < resources.Count; i++) {
				FeatherRuntime.SetAnalysisProgress(0.15f + (i / (float)resources.Count) * 0.15f);
				project.Resource_OnAdd(resources[i]);
			}
			project.Dependencies.AddRange(project.Contexts);
			project.surpressParsing = false;

			project.ParseAll(true, CancellationToken.None);
			return project;
		}
	}
}
