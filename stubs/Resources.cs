// Stand-in for the editor's resource model (SolbeTec.Resources): only the members Feather calls.
using System.Collections.ObjectModel;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources;

/// <summary>
/// A node of the project tree. Watchers registered for a property (or "*" for any) hear of its
/// changes as (sender, property).
/// </summary>
public abstract class ResourceBase
{
    private readonly Dictionary<string, Action<object, string>> watchers = new();
    private string resourceName;

    public string name
    {
        get => resourceName;
        set
        {
            if (resourceName == value)
            {
                return;
            }
            var old = resourceName;
            resourceName = value;
            Throw_Change(nameof(name), old, true);
        }
    }

    public ResourceBase parent { get; set; }

    /// <summary>The kind's name, e.g. "GMScript", as SerialiseInfo lists it.</summary>
    public string resourceType => GetType().Name;

    /// <summary>The project this resource lies in, found through its parents.</summary>
    public GMProject project => this as GMProject ?? parent?.project;

    /// <summary>The build configuration in force: the project's active one.</summary>
    public string config => project?.ActiveConfig;

    public bool IsPrimary => SerialiseInfo.MetaData().Any(x => x.isPrimary && x.name == resourceType);

    /// <summary>The resources held inside this one (events, instances, moments, files).</summary>
    public virtual IEnumerable<ResourceBase> Children => [];

    public event Action<object> OnRefreshed;

    /// <summary>Tells the OnRefreshed listeners that the resource was reloaded.</summary>
    public void Refresh() => OnRefreshed?.Invoke(this);

    public void StartWatchingForChange(Action<object, string> handler, string property)
    {
        watchers[property] = watchers.GetValueOrDefault(property) + handler;
    }

    public void StopWatchingForChange(Action<object, string> handler, string property)
    {
        watchers[property] = watchers.GetValueOrDefault(property) - handler;
    }

    /// <summary>
    /// Announces a change of <paramref name="property"/> (whose value was <paramref name="oldValue"/>)
    /// to its watchers and to "*" watchers; with <paramref name="bubble"/> the "*" watchers of every
    /// ancestor hear it too, with this resource as sender.
    /// </summary>
    public void Throw_Change(string property, object oldValue = null, bool bubble = false)
    {
        watchers.GetValueOrDefault(property)?.Invoke(this, property);
        watchers.GetValueOrDefault("*")?.Invoke(this, property);
        for (var ancestor = bubble ? parent : null; ancestor != null; ancestor = ancestor.parent)
        {
            ancestor.watchers.GetValueOrDefault("*")?.Invoke(this, property);
        }
    }
}

/// <summary>
/// A list of resources. Items added to it get its owner as parent, and each change is announced
/// to its own watchers and to the owner's watchers of <c>property</c>.
/// </summary>
public sealed class ResourceList<T>(ResourceBase owner = null, string property = null) : Collection<T>
    where T : ResourceBase
{
    private Action<object, string> watchers;

    public void StartWatchingForChange(Action<object, string> handler) => watchers += handler;

    public void StopWatchingForChange(Action<object, string> handler) => watchers -= handler;

    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, Adopt(item));
        Changed();
    }

    protected override void SetItem(int index, T item)
    {
        base.SetItem(index, Adopt(item));
        Changed();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        Changed();
    }

    protected override void ClearItems()
    {
        base.ClearItems();
        Changed();
    }

    private T Adopt(T item)
    {
        if (owner != null)
        {
            item.parent = owner;
        }
        return item;
    }

    private void Changed()
    {
        watchers?.Invoke(this, property);
        owner?.Throw_Change(property);
    }
}

public enum ContainerSorting
{
    None,
    Alphabetical
}

/// <summary>
/// A project: its resources, prefab projects it uses, audio groups and build configurations.
/// A prefab project has a package id and version, and is named after them.
/// </summary>
public sealed class GMProject : ResourceBase
{
    private readonly List<ResourceBase> resources = new();
    private string activeConfig = "Default";

    public GMProject(string name, PackageIdAndVersion package = null)
    {
        PackageIdAndVersion = package;
        this.name = package?.Serialisation ?? name;
        configs.children.Add(new GMConfig { name = activeConfig });
    }

    public PackageIdAndVersion PackageIdAndVersion { get; }

    public ResourceList<GMProject> ForcedPrefabProjectReferences { get; } = new();

    public List<GMAudioGroup> AudioGroups { get; } = new();

    /// <summary>The build configurations: "Default" and those the user added, as children.</summary>
    public GMConfig configs { get; } = new() { name = "configs" };

    public string ActiveConfig
    {
        get => activeConfig;
        set
        {
            if (activeConfig == value)
            {
                return;
            }
            activeConfig = value;
            OnActiveConfigChanged?.Invoke(value);
        }
    }

    public override IEnumerable<ResourceBase> Children => resources;

    public event Action<ResourceBase> OnResourceAdded;
    public event Action<ResourceBase> OnResourceRemoved;
    public event Action<string> OnActiveConfigChanged;

    public void AddResource(ResourceBase resource)
    {
        resource.parent = this;
        resources.Add(resource);
        OnResourceAdded?.Invoke(resource);
    }

    public void RemoveResource(ResourceBase resource)
    {
        if (resources.Remove(resource))
        {
            OnResourceRemoved?.Invoke(resource);
        }
    }

    public bool IsPrefabProject() => PackageIdAndVersion != null;

    public GMProject[] PrefabProjects() => [.. ForcedPrefabProjectReferences];

    /// <summary>The resources of this project; with <paramref name="nested"/> also those inside them.</summary>
    public IEnumerable<ResourceBase> GetResources(ContainerSorting sorting, bool nested)
    {
        var found = nested ? resources.SelectMany(Descendants) : resources;
        return sorting == ContainerSorting.Alphabetical ? found.OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase) : found;
    }

    public IEnumerable<ResourceBase> GetProjectResources(ContainerSorting sorting) => GetResources(sorting, false);

    /// <summary>The resources that the prefab projects this project uses hold.</summary>
    public IEnumerable<ResourceBase> FindRemoteResources() =>
        PrefabProjects().SelectMany(x => x.GetProjectResources(ContainerSorting.None));

    public IEnumerable<ResourceBase> GetResourcesByType(Type type) => GetResources(ContainerSorting.None, true).Where(type.IsInstanceOfType);

    public IEnumerable<T> GetResourcesByType<T>() where T : ResourceBase => GetResources(ContainerSorting.None, true).OfType<T>();

    public ResourceBase FindResourceByName(string name, Type type = null) =>
        GetResources(ContainerSorting.None, true).FirstOrDefault(x => x.name == name && (type == null || type.IsInstanceOfType(x)));

    /// <summary>The project's options of kind <typeparamref name="T"/>, or null when it has none.</summary>
    public T GetOptions<T>() where T : ResourceBase => resources.OfType<T>().FirstOrDefault();

    private static IEnumerable<ResourceBase> Descendants(ResourceBase resource) =>
        resource.Children.SelectMany(Descendants).Prepend(resource);
}

public sealed class GMConfig
{
    public string name { get; set; }
    public List<GMConfig> children { get; } = new();
}

public sealed class GMMainOptions : ResourceBase
{
    public bool option_copy_on_write_enabled { get; set; }
}

public sealed class GMObject : ResourceBase
{
    public GMObject()
    {
        eventList = new ResourceList<GMEvent>(this, nameof(eventList));
    }

    public ResourceList<GMEvent> eventList { get; }

    public List<GMObjectProperty> properties { get; } = new();

    public GMObject parentObjectId
    {
        get;
        set
        {
            field = value;
            Throw_Change(nameof(parentObjectId));
        }
    }

    public override IEnumerable<ResourceBase> Children => eventList;

    /// <summary>This object's own event of that type and number (and collision object, when given).</summary>
    public GMEvent FindEvent(int eventType, int eventNum, GMObject collisionObject = null) =>
        eventList.FirstOrDefault(x => x.eventType == eventType && x.eventNum == eventNum
            && (collisionObject == null || x.collisionObjectId == collisionObject));

    /// <summary>The nearest ancestor's event that <paramref name="ev"/> overrides, and that ancestor.</summary>
    public GMEvent FindInheritedEvent(GMEvent ev, out GMObject owner)
    {
        for (owner = parentObjectId; owner != null; owner = owner.parentObjectId)
        {
            var found = owner.FindEvent(ev.eventType, ev.eventNum, ev.collisionObjectId);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public GMEvent AddNewEvent(int eventType, int eventNum, GMObject collisionObject)
    {
        var ev = new GMEvent { eventType = eventType, eventNum = eventNum, collisionObjectId = collisionObject };
        ev.name = EventNames.GetShortName(ev, out _, out _);
        eventList.Add(ev);
        return ev;
    }
}

public enum eObjectPropertyType
{
    Real,
    String,
    Boolean,
    List,
    VariableDefinition_BothEither,
    VariableDefinition_Asset,
    VariableDefinition_MultiAsset,
    VariableDefinition_Color,
    VariableDefinition_Real = Real,
    VariableDefinition_String = String,
    VariableDefinition_Boolean = Boolean
}

/// <summary>A variable definition of an object: its name, kind and default value text.</summary>
public sealed class GMObjectProperty
{
    public GMObject parent { get; set; }
    public string varName { get; set; }
    public eObjectPropertyType varType { get; set; }
    public string value { get; set; }
    /// <summary>The resource types an asset property accepts.</summary>
    public List<string> filters { get; } = new();
    public bool multiselect { get; set; }
}

public sealed class GMScript : ResourceBase
{
    public bool isDnD { get; set; }

    public string GetScriptPath() => $"scripts/{name}/{name}.{(isDnD ? "dnd" : "gml")}";
}

public sealed class GMRoom : ResourceBase
{
    public GMRoom()
    {
        instanceCreationOrder = new ResourceList<GMRInstance>(this, nameof(instanceCreationOrder));
    }

    public ResourceList<GMRInstance> instanceCreationOrder { get; }

    public IEnumerable<GMRInstance> AllInstances() => instanceCreationOrder;

    public override IEnumerable<ResourceBase> Children => instanceCreationOrder;
}

public sealed class GMRoomUI : ResourceBase
{
    public GMRoomUI()
    {
        allInstances = new ResourceList<GMRInstance>(this, nameof(allInstances));
    }

    public ResourceList<GMRInstance> allInstances { get; }

    public override IEnumerable<ResourceBase> Children => allInstances;
}

/// <summary>An instance placed in a room: of which object, and whether it has creation code.</summary>
public sealed class GMRInstance : ResourceBase
{
    public GMObject objectId { get; set; }
    public bool hasCreationCode { get; set; }
    public GMObject ObjectResource => objectId;
    /// <summary>The room (or UI room) that holds the instance.</summary>
    public ResourceBase OwnerResource => parent;
}

public sealed class GMTimeline : ResourceBase
{
    public GMTimeline()
    {
        momentList = new ResourceList<GMMoment>(this, nameof(momentList));
    }

    public ResourceList<GMMoment> momentList { get; }

    public override IEnumerable<ResourceBase> Children => momentList;
}

/// <summary>A step of a timeline and the event that runs at it.</summary>
public sealed class GMMoment : ResourceBase
{
    public int moment { get; set; }

    public GMEvent evnt
    {
        get;
        set
        {
            field = value;
            value?.parent = this;
        }
    }

    public override IEnumerable<ResourceBase> Children => evnt is null ? [] : [evnt];
}

public sealed class GMExtension : ResourceBase
{
    public GMExtension()
    {
        files = new ResourceList<GMExtensionFile>(this, nameof(files));
    }

    public ResourceList<GMExtensionFile> files { get; }

    public override IEnumerable<ResourceBase> Children => files;
}

public sealed class GMExtensionFile : ResourceBase
{
    public List<GMExtensionFunction> functions { get; } = new();
    public List<GMExtensionConstant> constants { get; } = new();

    /// <summary>The file's link to the file on disk.</summary>
    public sealed class GMExtensionFile_FilesystemLink : ResourceBase
    {
    }
}

/// <summary>A function an extension declares; argument and return kinds: 1 real, 2 string.</summary>
public sealed class GMExtensionFunction
{
    public string name { get; set; }
    public string documentation { get; set; }
    /// <summary>-1 for a variadic function.</summary>
    public int argCount { get; set; }
    public List<int> args { get; } = new();
    public int returnType { get; set; }
    public bool hidden { get; set; }
}

public sealed class GMExtensionConstant
{
    public string name { get; set; }
    public bool hidden { get; set; }
}

public sealed class GMSprite : ResourceBase;
public sealed class GMSound : ResourceBase;
public sealed class GMTileSet : ResourceBase;
public sealed class GMPath : ResourceBase;
public sealed class GMShader : ResourceBase;
public sealed class GMFont : ResourceBase;
public sealed class GMAnimCurve : ResourceBase;
public sealed class GMSequence : ResourceBase;
public sealed class GMParticleSystem : ResourceBase;
public sealed class GMNotes : ResourceBase;
public sealed class GMAudioGroup : ResourceBase;
/// <summary>A particle system placed in a room.</summary>
public sealed class GMRParticleSystem : ResourceBase;

public sealed record ResourceMetaData(string name, bool isPrimary);

/// <summary>The resource kinds; the primary ones are the project's assets in their own right.</summary>
public static class SerialiseInfo
{
    private static readonly string[] primary =
    [
        "GMScript", "GMObject", "GMRoom", "GMTimeline", "GMExtension", "GMSprite", "GMSound", "GMTileSet",
        "GMPath", "GMShader", "GMFont", "GMAnimCurve", "GMSequence", "GMParticleSystem", "GMNotes"
    ];

    private static readonly ResourceMetaData[] metaData = typeof(ResourceBase).Assembly.GetTypes()
        .Where(x => x.IsSubclassOf(typeof(ResourceBase)))
        .Select(x => new ResourceMetaData(x.Name, primary.Contains(x.Name)))
        .ToArray();

    public static IEnumerable<ResourceMetaData> MetaData() => metaData;
}

public static class ProjectInfo
{
    /// <summary>True while resources are being imported; the host sets it.</summary>
    public static bool Importing { get; set; }
}
