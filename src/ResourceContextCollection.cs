using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using SolbeTec.Resources;

using DalroMex.Feather.Config;
using DalroMex.Feather.Rule.Compiler;


namespace DalroMex.Feather;

/// <summary>
/// Indexes one project's contexts. Lookups check this project first and then each prefab's
/// collection in list order, and the first match wins.
/// </summary>
[DebuggerDisplay("Count = {Count}")]
public sealed class ResourceContextCollection : IReadOnlyList<ResourceContext>
{
	readonly FeatherProject project;

	/// <summary>
	/// Keyed by Container. Only contexts that own a script or wrap a GMObject are entered here (see
	/// Add).
	/// </summary>
	readonly Dictionary<ResourceBase, ResourceContext> contexts;
	readonly List<ResourceContext> resources;

	/// <summary>
	/// Name-keyed maps. A later Add with the same Name replaces the entry, but the earlier context
	/// stays in resources.
	/// </summary>
	readonly Dictionary<string, ResourceContext> functions;
	readonly Dictionary<string, ResourceContext> objects;
	readonly Dictionary<string, ResourceContext> scripts;

	public ResourceContext this[ResourceBase id] => Get(id);
	public int Count => resources.Count;

	public ResourceContext this[int index] => resources[index];


	public ResourceContextCollection(FeatherProject project, int capacity = 0)
	{
		this.project = project ?? throw new ArgumentNullException(nameof(project));
		resources = new List<ResourceContext>(capacity);

		contexts = new Dictionary<ResourceBase, ResourceContext>(capacity);
		functions = new Dictionary<string, ResourceContext>(capacity);
		objects = new Dictionary<string, ResourceContext>(capacity);
		scripts = new Dictionary<string, ResourceContext>(capacity);
	}



	/// <summary>
	/// Returns the nearest context with the specified name that is a function, regardless of whether or not it is anonymous.
	/// </summary>
	/// <param name="key">Function key to search for over all resources</param>
	/// <param name="value">Output: the function, or null.</param>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetFunction(string key, [NotNullWhen(true)] out ResourceContext? value)
	{
		if (key is null)
		{
			Debug.Assert(false, "eh");
			value = null;
			return false;
		}

		// Only this project is searched, with no prefab fallback, and anonymous functions can
		// match.
		return functions.TryGetValue(key, out value);
	}

	/// <summary>
	/// Returns the nearest context with the specified name that is a function, and is not an Anonymous FunctionVariable.
	/// </summary>
	/// <param name="key">Function key to search for over all resources</param>
	/// <param name="value">Output: the named function, or null.</param>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetNamedFunction(string key, [NotNullWhen(true)] out ResourceContext? value)
	{
		if (key is null)
		{
			Debug.Assert(false, "eh");
			value = null;
			return false;
		}

		// Bug: limits to non-anonymous functions in the project right now, not any found in the FunctionVariable assignments. This is by design as a workaround.
		// Will need to implement a variable tracking system, unfortunately.
		if (functions.TryGetValue(key, out value))
		{
			// Accepts only a non-anonymous function whose parent is not itself a function. A
			// rejected match falls through to the prefabs instead of returning false.
			if (value.ParentContext.Type != ContextType.Function && !value.Meta.IsAnonymous)
			{
				return true;
			}
		}
		
		// Prefer non-prefab if it exists
		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetNamedFunction(key, out value))
			{
				return true;
			}
		}

		value = null;
		return false;
	}

	/// <summary>
	/// Scripts are Named Functions with additional metadata. This is used for event and object links, so it's only picks the actual metadata enriched contexts.
	/// Scripts ignore the game prefabs.
	/// </summary>
	/// <param name="key">Script key to search for over all resources</param>
	/// <param name="value">Output: the script, or null.</param>
	public bool TryGetScript(string key, [NotNullWhen(true)] out ResourceContext? value)
	{
		if (key == null)
		{
			Debug.Assert(false, "?????");
			value = null;
			return false;
		}

		if (scripts.TryGetValue(key, out value))
		{
			return true;
		}

		// Only reached on a local miss, so a local script always shadows a prefab one of the same
		// name.
		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetScript(key, out value))
			{
				return true;
			}
		}

		return false;
	}

	public bool TryGetObject(string key, [NotNullWhen(true)] out ResourceContext? value)
	{
		if (key == null)
		{
			Debug.Assert(false, "?????");
			value = null;
			return false;
		}

		if (objects.TryGetValue(key, out value))
		{
			return true;
		}

		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetObject(key, out value))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A null enumb matches any event number of that event type. The scan is linear in insertion
	/// order, so the first matching event wins.
	/// </summary>
	public bool TryGetEvent(ResourceBase gmObject, int eventtype, int? enumb, [NotNullWhen(true)] out ResourceContext? eventContext)
	{
		// iterate twice over in two loops, prioritize anything that's not a prefab
		for (var i = 0; i < resources.Count; i++)
		{
			var ctx = resources[i];

			if (ctx.Type == ContextType.Event)
			{
				var e = (GMEvent)ctx.Container; // type check handled in the branch
				if (ctx.Container.parent == gmObject && e.eventType == eventtype && (enumb is null || e.eventNum == enumb.Value))
				{
					eventContext = ctx;
					return true;
				}
			}
		}

		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetEvent(gmObject, eventtype, enumb, out eventContext))
			{
				return true;
			}
		}

		eventContext = null;
		return false;
	}

	public bool TryGetObjectFromEvent(ResourceContext eventContext, [NotNullWhen(true)] out ResourceContext? objectContext)
	{
		if (eventContext.Type != ContextType.Event)
		{
			objectContext = null;
			return false;
		}

		// The object is found by the event's parent name, not by reference.
		if (objects.TryGetValue(eventContext.Container.parent.name, out objectContext))
		{
			return true;
		}

		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetObjectFromEvent(eventContext, out objectContext))
			{
				return true;
			}
		}
		
		return false;
	}

	public bool TryGetObject(ResourceBase id, [NotNullWhen(true)] out ResourceContext? objectContext)
	{
		if (id is null)
		{
			objectContext = null;
			return false;
		}

		// Note: While GML allows obj_something (in bracket notation) to search
		// for an object at runtime, in the editor, a resource listing is still
		// required serverside.
		//
		// Therefore, Feather will also respect this and not pass asset resource
		// names through this function as a method to check if assets exist.
		// Explicit checks are preferred, i.e objects.Contains(id). Or they may
		// just implicitly find it during context resource enumeration anyway.

		if (objects.TryGetValue(id.name, out objectContext))
		{
			return true;
		}

		for (int i = 0; i < project.Prefabs.Count; i++)
		{
			if (project.Prefabs[i].Contexts.TryGetObject(id, out objectContext))
			{
				return true;
			}
		}

		return false;
	}

	public bool Contains(ResourceBase key)
	{
		return contexts.ContainsKey(key);
	}

	/// <summary>
	/// Returns null for a null id or a miss everywhere, unlike the Try methods, which never throw
	/// on null either.
	/// </summary>
	ResourceContext? Get(ResourceBase id)
	{
		if (id is null)
		{
			return null;
		}

		contexts.TryGetValue(id, out var result);

		// fall back to the prefabs
		for (int i = 0; result is null && i < project.Prefabs.Count; result = project.Prefabs[i].Contexts[id], i++) { }

		return result;
	}

	/// <summary>
	/// Gets the most up-to-date <see cref="ResourceContext" /> being analyzed by Feather.
	/// </summary>
	/// <remarks>
	/// This checks for modern <see cref="global::SolbeTec.Resources.Asset" />s first (<see cref="ContextType.Script" />, <see cref="ContextType.Function" />, <see cref="ContextType.Object" />), and then searches for any Context with a matching Type and Name.
	/// </remarks>
	/// <param name="context">The context to find a modern reference for.</param>
	/// <returns>A new or existing <see cref="ResourceContext" /> from the same <see cref="ResourceContextCollection" />, or null if not found.</returns>
	public ResourceContext? GetModernReference(ResourceContext context)
	{
		if (context is null)
		{
			return null;
		}

		// A context from another project is never answered locally. It is passed to the prefabs,
		// which recurse the same way.
		if (context.Project == project)
		{
			if (context.ProjectVersion == project.Version)
			{
				return context;
			}

			// The key observation is that Asset/Project resources are immutable, if
			// they reload, we can have a newer context. However, other Context types
			// are mutable, so must be found by searching the list.

			switch (context.Type)
			{
				case ContextType.Script:
					// Falls back to the given context itself, so a stale Script, Function or
					// Object is returned unchanged rather than null.
					return scripts.GetValueOrDefault(context.Name, context);

				case ContextType.Function:
					// Workaround: This is being used to find functions, and it will throw if you
					// pass an anonymous function. But it needs to resolve struct contexts! Oops!
					return functions.GetValueOrDefault(context.Name, context);

				case ContextType.Object:
					return objects.GetValueOrDefault(context.Name, context);

				// cases that are artificial (vs yoyo asset) and mutable
				// these both exist as a new Context that just happens to have the same Name
				// as the original context, but is a new .Container with the same .name
				// also, there is only 1 global struct, but other structs can have unique behaviors due to Type.
				case ContextType.Struct:
					if (context.Name != "global")
					{
						return null; // shouldn't be possible
					}
					return project.Global;

				// these contexts are recreated at every code path analysis
				case ContextType.Event:
				case ContextType.Timeline:
				case ContextType.Moment:
				case ContextType.RoomCreationCode:
				case ContextType.InstanceCreationCode:
				case ContextType.Enum:
					// Linear scan over the indexed contexts, matching Type and Name. Returns null
					// if the rebuilt context is not indexed yet.
					return contexts.Values.FirstOrDefault(x => x.Type == context.Type && x.Name == context.Name);

				default:
					// code should be unreachable; this is only partially defined
					Debug.Assert(false, $"Unhandled Context Type {context.Type} from Context {context}");
					// Falls out of the switch to the final return null.
					break;
			}
		}
		else
		{
			// may be in a prefab
			for (int i = 0; i < project.Prefabs.Count; i++)
			{
				var found = project.Prefabs[i].Contexts.GetModernReference(context);
				if (found is not null)
				{
					return found;
				}
			}
		}

		return null;
	}




	public void Add(ResourceContext value)
	{
		if (value is null)
		{
			throw new ArgumentNullException(nameof(value));
		}

		// Prefab contexts must be added to their own collection, or the prefab fallback would find
		// them twice.
		if (value.Project != project)
		{
			throw new InvalidOperationException("Cannot Add resource originating from a remote project");
		}

		// Indexing happens before discovery runs, and the dependency graph is updated last.
		resources.Add(value);

		if (value.OwnsScript || value.Container is GMObject)
		{
			contexts[value.Container] = value;
		}

		switch (value.Type)
		{
			case ContextType.Function:
				functions[value.Name] = value;
				break;

			case ContextType.Script:
				scripts[value.Name] = value;
				break;

			case ContextType.Object:
				objects[value.Name] = value;
				break;
		}

		var compiler = new GmlCompilerDiscovery(value, false);
		value.Visit(compiler);
		project.Dependencies.Add(value);
	}



	public void AddRange(IReadOnlyList<ResourceContext> values)
	{
		if (values is null)
		{
			throw new ArgumentNullException(nameof(values));
		}

		for (int i = 0; i < values.Count; i++)
		{
			Add(values[i]);
		}
	}

	public void AddRange(IEnumerable<ResourceContext> values)
	{
		if (values is null)
		{
			throw new ArgumentNullException(nameof(values));
		}

		foreach (var value in values)
		{
			Add(value);
		}
	}



	public void Remove(ResourceContext value)
	{
		if (value is null)
		{
			throw new ArgumentNullException(nameof(value));
		}

		if (value.Project != project)
		{
			throw new InvalidOperationException("Cannot Remove resource originating from a remote project");
		}

		// Must use the same condition as Add, or the contexts map keeps an entry for a removed
		// context.
		if (value.OwnsScript || value.Container is GMObject)
		{
			contexts.Remove(value.Container);
		}

		// List.RemoveAll is marked as O(n) but it appears to have a fast path when it can
		// determine that every value in the list is being removed. We don't want the other
		// removes to trigger that.
		ListRemoveSingleReference(resources, value);
		if (functions.TryGetValue(value.Name, out var fn) && ReferenceEquals(fn, value)) functions.Remove(value.Name);
		if (scripts.TryGetValue(value.Name, out var sc) && ReferenceEquals(sc, value)) scripts.Remove(value.Name);
		if (objects.TryGetValue(value.Name, out var ob) && ReferenceEquals(ob, value)) objects.Remove(value.Name);

		FeatherRuntime.HACK_FileCache_Remove(value.Container);
		project.Dependencies.Remove(value);

		// The context is reset only after it has been unlinked from every index and from the
		// dependency graph.
		value.Meta.ResetDiscoverables();
		value.Meta.Reset();
		value.Messages.Clear();
	}

	// This can probably be changed to unsafe, but for now, it vaguely matches how List.RemoveAll has a fast path for removing all elements
	// It's probably not meaningfully different, this is only an O(n) find and single removal.
	static void ListRemoveSingleReference(IList list, object value)
	{
		// The count is captured once. This is only valid because the loop returns straight after
		// RemoveAt. A missing value or an empty list is a no-op.
		for (int i = list.Count, j = 0; j < i; j++)
		{
			if (ReferenceEquals(list[j], value))
			{
				list.RemoveAt(j);
				return;
			}
		}
	}

	public void Remove(ResourceBase value)
	{
		if (value is null)
		{
			throw new ArgumentNullException(nameof(value));
		}

		// Remove any related resources from the context dictionary itself
		// (General .Clear() and eRebuild+Prefabs+eContexts VersionUpdate do not use Remove(ResourceBase), but reset the dictionary)
		if (value is GMObject gmObject)
		{
			// remove lingering events
			foreach (var gmEvent in resources.Where(x => x.Type == ContextType.Event && x.Container.parent == gmObject).ToList() )
			{
				Remove(gmEvent);
			}
		}

		if (contexts.TryGetValue(value, out var found))
		{
			Remove(found);
		}
	}



	/// <summary>
	/// Rediscovers all Contexts provided, and all the ones they discover, recursively.
	/// This can be used to update the dependency graph of functions, and event contexts for objects.
	/// </summary>
	/// <remarks>
	/// This does not reprocess ASTs, so it's lightweight, but must be paired with code analysis.
	/// </remarks>
	/// <param name="targets"></param>
	public void Rediscover(IReadOnlyList<ResourceContext> targets)
	{
		// Copied so targets is never modified. The loop reads Count on every pass, so functions
		// appended during discovery are visited too.
		var newContexts = new List<ResourceContext>(targets);

		for (int i = 0; i < newContexts.Count; i++)
		{
			var context = newContexts[i];
			// A function that an earlier discovery in this loop removed is skipped: its declarer
			// has made a new one, and visiting the old one would declare its nested functions
			// under a context that is gone.
			if (context.Type == ContextType.Function && (!functions.TryGetValue(context.Name, out var live) || !ReferenceEquals(live, context)))
			{
				continue;
			}

			var compiler = new GmlCompilerDiscovery(context, true);
			context.Visit(compiler);

			newContexts.AddRange(context.Meta.Functions);
		}
	}



	public IEnumerator<ResourceContext> GetEnumerator() => resources.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();



	/// <summary>
	/// Order-dependent, and overflow wraps. Example: empty gives 19, and one context with hash h
	/// gives 19*31+h = 589+h.
	/// </summary>
	public override int GetHashCode()
	{
		var hashCode = 19;
		foreach (var ctx in this)
		{
			hashCode = (hashCode * 31) + ctx.GetHashCode();
		}
		return hashCode;
	}
}
