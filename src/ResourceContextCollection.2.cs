/*
 * Holds a project's resource contexts in insertion order, with lookup maps by container and by
 * function, script and object name. Add appends a context, indexes it, runs a discovery pass on it
 * and registers it with the project's dependencies. Remove undoes all of that and resets the
 * context's metadata and messages. Lookups by container fall back to the project's prefabs.
 * GetModernReference maps a context from another project version onto its current counterpart.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using SolbeTec.Resources;
using System.Linq;
using DalroMex.Feather.Config;
using DalroMex.Feather.Rule.Compiler;
namespace DalroMex.Feather;

[DebuggerDisplay("Count = {Count}")]
public sealed class ResourceContextCollection: IReadOnlyList<ResourceContext>
{
	private readonly FeatherProject project;

	/// <summary>
	/// This is keyed by container and holds only contexts that own a script or whose container is a
	/// GMObject.
	/// </summary>
	private readonly Dictionary<ResourceBase, ResourceContext> contexts;
	/// <summary>
	/// Every added context, in insertion order; it backs Count, the int indexer, enumeration and
	/// the linear searches.
	/// </summary>
	private readonly List           <ResourceContext> resources;
	/// <summary>
	/// These name maps keep one entry per name, so a later Add with the same name overwrites the
	/// earlier entry.
	/// </summary>
	private readonly Dictionary<string, ResourceContext> functions;
	private readonly Dictionary<string, ResourceContext> objects;
	private readonly Dictionary<string, ResourceContext> scripts;

	/// <summary>
	/// This returns null for a null or unknown id instead of throwing.
	/// </summary>
	public ResourceContext this[ResourceBase id] => Get(id);

	public int Count => resources.Count;
	public ResourceContext this[int index] => resources[index];
	
	public ResourceContextCollection(FeatherProject project, int capacity = 0)
	{
		this.project = project ?? throw new ArgumentNullException(nameof(project));
		resources = new List<ResourceContext>(capacity);
        contexts  = new Dictionary<ResourceBase, ResourceContext>(capacity);
        functions = new Dictionary<string, ResourceContext>(capacity);
        objects   = new Dictionary<string, ResourceContext>(capacity);
        scripts   = new Dictionary<string, ResourceContext>(capacity);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)] // it's better to allow inlining for minute performance gains
	public bool TryGetFunction(string key, out ResourceContext value)
	{
		// A null key returns false instead of reaching Dictionary.TryGetValue, which would throw
		// ArgumentNullException.
		if (key == null)
		{
			value = null;
			return false;
		}

		return functions.TryGetValue(key, out value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)] // it's better to allow inlining for minute performance gains
	public bool TryGetNamedFunction(string key, out ResourceContext value)
	{
		if (key == null)
		{
			value = null;
			return false;
		}

		// A match must not be nested in a function context and must not be anonymous, so a
		// function declared inside another function's body is rejected.
		if (functions.TryGetValue(key, out value) && value.ParentContext.Type != ContextType.Function
													&& !value.Meta.IsAnonymous)
			return true;

		value = null;
		return false;
	}

	public bool TryGetScript(string key, out ResourceContext value)
	{
		if (key == null)
		{
			value = null;
			return false;
		}

		return scripts.TryGetValue(key, out value);
	}

	public bool TryGetObject(string key, out ResourceContext value)
	{
		if (key == null)
		{
			value = null;
			return false;
		}

		return objects.TryGetValue(key, out value);
	}

	/// <summary>
	/// This scans all contexts and returns the first event, in insertion order, whose object is
	/// gmObject and whose event type matches. A null enumb matches any event number.
	/// </summary>
	public bool TryGetEvent(ResourceBase gmObject, int eventtype, int? enumb, out ResourceContext eventContext) {
		for (int i = 0; i<resources.Count; i++)
        {
			var context = resources[i];
			if (context.Type == ContextType.Event)
            {
				var ev = (GMEvent)context.Container;
				if (context.Container.parent == gmObject && ev.eventType == eventtype)
				{
					if (enumb == null || ev.eventNum == enumb.Value)
					{
						eventContext = context;
						return true;
					}
				}
            }
        }

		eventContext = null;
		return false;
	}

	public bool TryGetObjectFromEvent(ResourceContext eventContext, out ResourceContext objectContext)
	{
		if (eventContext.Type != ContextType.Event)
		{
			objectContext = null;
			return false;
		}

		// The object is found by the event's parent name, not by reference.
		string objectName = eventContext.Container.parent.name;
		if (objects.TryGetValue(objectName, out objectContext))
			return true;

		return false;
	}
	
	public bool TryGetObject(ResourceBase id, out ResourceContext objectContext)
    {
		if (id == null)
        {
			objectContext = null;
			return false;
        }
		if (objects.TryGetValue(id.name, out objectContext))
            return true;
		return false;
    }
	
	public bool Contains(ResourceBase key)
    {
		return contexts.ContainsKey(key);
	}

    private ResourceContext Get(ResourceBase id)
	{
		if (id == null)
			return null;

		if (contexts.TryGetValue(id, out var context))
			return context;

		// The loop work sits in the increment clause. With two prefabs where only the second has
		// id, i=0 assigns null, i=1 assigns the hit, and the condition then stops the loop. If no
		// prefab has id, the result stays null.
		for (int i = 0;  context == null && i<project.Prefabs.Count;  context = project.Prefabs[i].Contexts[id], i++);

		return context;
	}

	public ResourceContext GetModernReference(ResourceContext context)
    {
		if (context == null)
			return null;

		// A context from the current version is returned as is. Otherwise it is looked up by name
		// and type.
		if (context.ProjectVersion == project.Version)
			return context;

        switch (context.Type)
		{
			case ContextType.Script:
				// If the name is absent, the original, outdated context is returned rather than
				// null.
				return scripts.GetValueOrDefault(context.Name, context);

			case ContextType.Function:
                return functions.GetValueOrDefault(context.Name, context);

			case ContextType.Object:
                return objects.GetValueOrDefault(context.Name, context);

			case ContextType.Struct:
				if (context.Name != "global")
					return null; // there's only one struct type we can reliably search for

				return project.Global;

			case ContextType.Event:
			case ContextType.Timeline:
            case ContextType.Moment:
			case ContextType.RoomCreationCode:
			case ContextType.InstanceCreationCode:
			case ContextType.Enum:
				// These types have no name map, so this scans all container-keyed contexts and
				// returns null when none match.
				return contexts.Values.FirstOrDefault(x => (x.Type == context.Type) && (x.Name == context.Name));

			default:
				return null;
		}
    }

	public void Add(ResourceContext value)
    {
		if (value == null)
			throw new ArgumentNullException(nameof(value));

		// The order here is list, then maps, then discovery, then dependencies.
		resources.Add(value);

		// regardless if it owns script or not, all objects gets stored in there as well, for TryGetObjectFromEvent
		if (value.OwnsScript || value.Container is GMObject)
			contexts[value.Container] = value;
		ContextType type = value.Type;
		if (type == ContextType.Function)
			functions[value.Name] = value;
        else if (type == ContextType.Script)
			scripts[value.Name] = value;
        else if (type == ContextType.Object)
			objects[value.Name] = value;

		// This discovery pass runs with false, whereas Rediscover passes true.
		GmlCompilerDiscovery discovery = new(value, false);
		value.Visit(discovery);
		project.Dependencies.Add(value);
	}

	public void AddRange(IReadOnlyList<ResourceContext> values)
    {
		if (values == null)
			throw new ArgumentNullException(nameof(values));

		for (int i = 0; i < values.Count; i++)
			Add(values[i]);
    }

	public void AddRange(IEnumerable<ResourceContext> values)
    {
		if (values == null)
			throw new ArgumentNullException(nameof(values));

		foreach (var value in values)
			Add(value);
    }

	public void Remove(ResourceContext value)
    {
		if (value == null)
			throw new ArgumentNullException(nameof(value));

		// regardless if it owns script or not, all objects gets stored in there as well, for TryGetObjectFromEvent
		if (value.OwnsScript || value.Container is GMObject)
			contexts.Remove(value.Container);

		// Only the first occurrence is removed, so a context added twice stays listed once.
		ListRemoveSingleReference(resources, value);
        // Removes by name from each map only when the entry there is this context, so a
        // same-named entry of another kind or a later replacement stays.
        if (functions.TryGetValue(value.Name, out var function) && function == value)
            functions.Remove(value.Name);
		if (scripts.TryGetValue(value.Name, out var script) && script == value)
			scripts.Remove(value.Name);
        if (objects.TryGetValue(value.Name, out var obj) && obj == value)
            objects.Remove(value.Name);

		// After unindexing, the file cache entry is dropped, the dependency is removed, and the
		// metadata and messages are reset, so no stale discovery results remain.
		FeatherRuntime.HACK_FileCache_Remove(value.Container);

		project.Dependencies.Remove(value);
        value.Meta.ResetDiscoverables();
		value.Meta.Reset();
		value.Messages.Clear();
    }

    static void ListRemoveSingleReference(System.Collections.IList list, object value)
    {
		// i caches the count, which is safe because the method returns right after the one
		// removal.
		for (int i = list.Count, index = 0; index < i; index++)
		{
            if (list[index] == value)
            {
                list.RemoveAt(index);
                return;
            }
        }
    }

    public void Remove(ResourceBase res)
    {
		if (res is GMObject)
        {
			// ToList snapshots the object's events before Remove changes resources during the
			// loop.
			var eventsOwnedByObject = resources.Where(x => x.Type == ContextType.Event && x.Container.parent == res).ToList();

			foreach (var c in eventsOwnedByObject)
				Remove(c);
        }

		if (contexts.TryGetValue(res, out var context))
			Remove(context);
    }

    public void Rediscover(IReadOnlyList<ResourceContext> targets)
    {
		// This is a worklist. Each target's Meta.Functions are appended after it is rediscovered,
		// and because Count is reread on each pass, nested functions are processed too.
		var discovery = new List<ResourceContext>(targets);

		for (int i = 0; i<discovery.Count; i++)
        {
			var target = discovery[i];
			GmlCompilerDiscovery gmod = new GmlCompilerDiscovery(target, true);
			target.Visit(gmod);
			discovery.AddRange(target.Meta.Functions);
		}
	}

	public IEnumerator<ResourceContext> GetEnumerator() => resources.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	public override int GetHashCode()
	{
		// The hash depends on order: the same contexts in a different order give a different
		// value. Overflow wraps in the default unchecked context.
		int hash = 19;
		foreach (var context in this)
			hash = (hash * 31) + context.GetHashCode();
		return hash;
	}
	}
