/*
 * Maps a folder on disk to a GMProject and back. Load reads project.json into resources, Serialize
 * rebuilds the same JSON shape from the live resources, and Save writes it only when that text
 * differs from the last one read or written. Code lives in one .gml file per script, event,
 * moment, room or room instance, with paths built from resource names by CodeFile. For that reason
 * Rename must take the old paths before changing a name. Code text goes through a cache: Read
 * fills it, Write changes it only in memory, SaveFiles writes the pending paths, and Forget drops
 * an entry so the next Read goes to disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DalroMex.Feather;
using SolbeTec.Resources;

namespace Feather.Example;

/// <summary>
/// A project folder: project.json lists the resources by kind, and each piece of code lies in its
/// own .gml file beside it (scripts/, objects/, rooms/, timelines/). The folder is read into the
/// stand-in project, and the code files are read and written through a DocumentHandler.
/// </summary>
public sealed class ProjectFolder
{
    public const string ProjectFileName = "project.json";

    /// <summary>
    /// Camel-case naming gives keys such as "scripts" and "creationCode". WhenWritingDefault leaves
    /// out null and false values, so an object without a parent or an instance without creation
    /// code omits those keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    /// <summary>
    /// The text of each code file as last read or written, by path. A context keeps its tree while
    /// it is handed the same string, so the text is read from disk only once until it is dropped.
    /// </summary>
    private readonly Dictionary<string, string> fileCache = new();
    /// <summary>
    /// Paths whose text was set by Write but not yet written by SaveFiles; Forget keeps their
    /// cached entries.
    /// </summary>
    private readonly HashSet<string> unsaved = new();
    /// <summary>The project file as last read or written, to tell whether the project changed since.</summary>
    private string savedProject;

    /// <summary>
    /// Absolute path, set by Load, under which every code file path is built.
    /// </summary>
    public string Root { get; }
    public GMProject GMProject { get; }

    private ProjectFolder(string root, GMProject project)
    {
        Root = root;
        GMProject = project;
    }

    public static ProjectFolder Load(string root)
    {
        // Made absolute so that CodeFile paths and Snapshot's relative paths share one root, and
        // so that a relative argument such as "." still names the project after the folder.
        root = Path.GetFullPath(root);
        // Any list may be absent from the file, hence the ?? [] guards below.
        var file = JsonSerializer.Deserialize<ProjectFile>(File.ReadAllText(Path.Combine(root, ProjectFileName)), JsonOptions);
        var project = new GMProject(Path.GetFileName(root));
        // All objects are created before any is filled in, so a parent, a collision target or a
        // room instance may name an object listed later. Duplicate object names make ToDictionary
        // throw, and a name missing from objects makes the lookups below throw.
        var objects = (file.Objects ?? []).ToDictionary(x => x.Name, x => new GMObject { name = x.Name });

        // Resources are added by kind in a fixed order: scripts, objects, rooms, timelines,
        // extensions, then other assets.
        foreach (var name in file.Scripts ?? [])
            project.AddResource(new GMScript { name = name });
        foreach (var entry in file.Objects ?? [])
        {
            var obj = objects[entry.Name];
            obj.parentObjectId = entry.Parent == null ? null : objects[entry.Parent];
            foreach (var ev in entry.Events ?? [])
                obj.eventList.Add(ParseEvent(ev, objects));
            foreach (var prop in entry.Properties ?? [])
                obj.properties.Add(new GMObjectProperty { parent = obj, varName = prop.Name, varType = prop.Type, value = prop.Value });
            project.AddResource(obj);
        }
        foreach (var entry in file.Rooms ?? [])
        {
            var room = new GMRoom { name = entry.Name };
            // Each instance refers to its object by name through the objects table. The flag only
            // records whether it has creation code, whose text lives in the instance's own file.
            foreach (var inst in entry.Instances ?? [])
                room.instanceCreationOrder.Add(new GMRInstance { name = inst.Name, objectId = objects[inst.Object], hasCreationCode = inst.CreationCode });
            project.AddResource(room);
        }
        foreach (var entry in file.Timelines ?? [])
        {
            var timeline = new GMTimeline { name = entry.Name };
            // The moment's name and its event's name both come from its step. Step 30 gives
            // "moment_30", which CodeFile turns into timelines/<timeline>/moment_30.gml.
            foreach (var step in entry.Moments ?? [])
                timeline.momentList.Add(new GMMoment { name = $"moment_{step}", moment = step, evnt = new GMEvent { name = $"moment_{step}" } });
            project.AddResource(timeline);
        }
        foreach (var entry in file.Extensions ?? [])
        {
            var extension = new GMExtension { name = entry.Name };
            // Each extension gets a single file, named after it plus "_file", holding all its
            // functions and constants; Serialize flattens the files back into these two lists.
            var extensionFile = new GMExtensionFile { name = entry.Name + "_file" };
            extensionFile.functions.AddRange(entry.Functions ?? []);
            extensionFile.constants.AddRange((entry.Constants ?? []).Select(x => new GMExtensionConstant { name = x }));
            extension.files.Add(extensionFile);
            project.AddResource(extension);
        }
        foreach (var (kind, names) in file.Assets ?? [])
        {
            // The kind must be the name of a type in the SolbeTec.Resources namespace of the
            // resources' assembly, and each asset is created through that type's parameterless
            // constructor.
            var type = typeof(ResourceBase).Assembly.GetType("SolbeTec.Resources." + kind) ?? throw new InvalidDataException($"Unknown asset kind '{kind}'.");
            foreach (var name in names)
            {
                var asset = (ResourceBase)Activator.CreateInstance(type);
                asset.name = name;
                project.AddResource(asset);
            }
        }
        var folder = new ProjectFolder(root, project);
        // The baseline is the serialized form, not the file's own text. A Save right after loading
        // therefore writes nothing unless a resource changed, even if the file was formatted
        // differently.
        folder.savedProject = folder.Serialize();
        return folder;
    }

    /// <summary>Events are named as the editor names them: "Create_0", "Alarm_2", "Collision_obj_wall".</summary>
    private static GMEvent ParseEvent(string name, Dictionary<string, GMObject> objects)
    {
        // Splits at the first underscore only: "Collision_obj_wall" gives "Collision" and
        // "obj_wall", and "Alarm_2" gives "Alarm" and "2". A name with no underscore makes the
        // slice throw.
        var split = name.IndexOf('_');
        // Kind names match the enum ignoring case, so "create_0" is accepted too.
        var kind = (int)Enum.Parse<GMEvent.EventType>(name[..split], true);
        var number = name[(split + 1)..];
        // A collision whose rest names an object targets that object. Any other rest must parse as
        // a number, so "Collision_3", with no object named "3", becomes event number 3.
        return kind == ObjectEvent.Collision && objects.TryGetValue(number, out var other)
            ? new GMEvent { name = name, eventType = kind, collisionObjectId = other }
            : new GMEvent { name = name, eventType = kind, eventNum = int.Parse(number) };
    }

    /// <summary>Writes project.json when the stand-in project changed since it was read or written.</summary>
    public void Save()
    {
        var text = Serialize();
        // Comparing with the last text written leaves the file untouched when nothing differs.
        if (text == savedProject)
            return;
        File.WriteAllText(Path.Combine(Root, ProjectFileName), text);
        savedProject = text;
    }

    /// <summary>
    /// Renames a resource in the stand-in project, which announces the change to its watchers, and
    /// moves its code files and those of its events and instances to their new places.
    /// </summary>
    public void Rename(ResourceBase resource, string newName)
    {
        // The list holds the resource first and then its children depth-first. Old paths are taken
        // before the name changes because CodeFile builds them from names.
        var resources = Descendants(resource).ToList();
        var oldFiles = resources.Select(CodeFile).ToList();
        // Descendants' paths can depend on this name, as a room's instances' paths do, so each
        // path is recomputed after the change.
        resource.name = newName;
        for (int i = 0; i < resources.Count; i++)
        {
            var newFile = CodeFile(resources[i]);
            // Skips resources without a code file, paths the rename leaves unchanged, and code
            // never written to disk.
            if (oldFiles[i] == null || newFile == oldFiles[i] || !File.Exists(oldFiles[i]))
                continue;
            // The old path's cached text is dropped; a later Read of the new path loads the moved
            // file from disk.
            fileCache.Remove(oldFiles[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
            // File.Move throws when a file already exists at the new path.
            File.Move(oldFiles[i], newFile);
        }
        // Writes project.json only if the rename changed its serialized text.
        Save();
    }

    /// <summary>
    /// Pre-order: Prepend puts the resource ahead of everything its children yield.
    /// </summary>
    private static IEnumerable<ResourceBase> Descendants(ResourceBase resource) => resource.Children.SelectMany(Descendants).Prepend(resource);

    private string Serialize()
    {
        // Resources come in the project's own order without sorting, and the entries keep that
        // order in the file.
        var resources = GMProject.GetProjectResources(ContainerSorting.None).ToList();
        // Every kind is rebuilt from the live resources, so renames, added properties and created
        // assets appear in the next Save. Assets collects every resource that is none of the five
        // kinds above, grouped by resourceType.
        var file = new ProjectFile
        {
            Scripts = resources.OfType<GMScript>().Select(x => x.name).ToList(),
            Objects = resources.OfType<GMObject>().Select(x => new ObjectEntry
            {
                Name = x.name,
                Parent = x.parentObjectId?.name,
                Events = x.eventList.Select(e => EventNames.GetShortName(e, out _, out _)).ToList(),
                Properties = x.properties.Select(p => new PropertyEntry { Name = p.varName, Type = p.varType, Value = p.value }).ToList(),
            }).ToList(),
            Rooms = resources.OfType<GMRoom>().Select(x => new RoomEntry
            {
                Name = x.name,
                Instances = x.AllInstances().Select(i => new InstanceEntry { Name = i.name, Object = i.objectId.name, CreationCode = i.hasCreationCode }).ToList(),
            }).ToList(),
            Timelines = resources.OfType<GMTimeline>().Select(x => new TimelineEntry { Name = x.name, Moments = x.momentList.Select(m => m.moment).ToList() }).ToList(),
            Extensions = resources.OfType<GMExtension>().Select(x => new ExtensionEntry
            {
                Name = x.name,
                Functions = x.files.SelectMany(f => f.functions).ToList(),
                Constants = x.files.SelectMany(f => f.constants).Select(c => c.name).ToList(),
            }).ToList(),
            Assets = resources.Where(x => x is not (GMScript or GMObject or GMRoom or GMTimeline or GMExtension))
                .GroupBy(x => x.resourceType).ToDictionary(x => x.Key, x => x.Select(a => a.name).ToList()),
        };
        return JsonSerializer.Serialize(file, JsonOptions);
    }

    /// <summary>The code file of a script, event, moment, room or room instance; null for other resources.</summary>
    public string CodeFile(ResourceBase resource) => resource switch
    {
        GMScript script => Path.Combine(Root, script.GetScriptPath()),
        GMEvent { parent: GMMoment moment } => Path.Combine(Root, "timelines", moment.parent.name, moment.name + ".gml"),
        GMEvent ev => Path.Combine(Root, "objects", ev.GetCodePath()),
        GMRoom room => Path.Combine(Root, "rooms", room.name, "RoomCreationCode.gml"),
        GMRInstance inst => Path.Combine(Root, "rooms", inst.OwnerResource.name, inst.name + ".gml"),
        _ => null,
    };

    /// <summary>
    /// A missing file is cached as an empty string and not looked for again until Forget. The same
    /// string instance is returned until the entry changes.
    /// </summary>
    public string Read(string path)
    {
        if (!fileCache.TryGetValue(path, out var text))
            fileCache[path] = text = File.Exists(path) ? File.ReadAllText(path) : "";
        return text;
    }

    /// <summary>
    /// Changes only memory; the disk changes when SaveFiles runs, and Forget will not drop the new
    /// text before then.
    /// </summary>
    public void Write(string path, string text)
    {
        fileCache[path] = text;
        unsaved.Add(path);
    }

    /// <summary>Writes the texts set since the last call to their files.</summary>
    public void SaveFiles()
    {
        // Parent directories are created so that a new resource's first file can be written.
        foreach (var path in unsaved)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, fileCache[path]);
        }
        unsaved.Clear();
    }

    /// <summary>Forgets the text of the resource's file, so that the next read takes it from disk.</summary>
    public void Forget(ResourceBase resource)
    {
        // A path with unsaved text keeps its entry, so a reparse after Forget sees the pending
        // edit instead of the older file.
        var path = CodeFile(resource);
        if (path != null && !unsaved.Contains(path))
            fileCache.Remove(path);
    }

    public DocumentHandler OpenDocument(ResourceBase resource)
    {
        var path = CodeFile(resource);
        // Each call makes a new handler; handlers share nothing but this folder's cache.
        return path == null || resource.project != GMProject ? null : new CodeFileHandler(this, resource, path);
    }

    /// <summary>
    /// Reads and writes go through the folder's cache, so the library's edits reach disk only
    /// through SaveFiles.
    /// </summary>
    private sealed class CodeFileHandler(ProjectFolder folder, ResourceBase resource, string path) : DocumentHandler(resource)
    {
        public override string Path => path;
        public override string GetContents() => folder.Read(path);
        public override void SetContents(string value) => folder.Write(path, value);
    }

    /// <summary>
    /// Shape of project.json. A list left out of the file deserializes as null, which Load treats
    /// as empty.
    /// </summary>
    private sealed class ProjectFile
    {
        public List<string> Scripts { get; set; }
        public List<ObjectEntry> Objects { get; set; }
        public List<RoomEntry> Rooms { get; set; }
        public List<TimelineEntry> Timelines { get; set; }
        public List<ExtensionEntry> Extensions { get; set; }
        public Dictionary<string, List<string>> Assets { get; set; }
    }

    private sealed class ObjectEntry
    {
        public string Name { get; set; }
        public string Parent { get; set; }
        public List<string> Events { get; set; }
        public List<PropertyEntry> Properties { get; set; }
    }

    private sealed class PropertyEntry
    {
        public string Name { get; set; }
        /// <summary>
        /// The type is stored in the file by its enum name rather than its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<eObjectPropertyType>))]
        public eObjectPropertyType Type { get; set; }
        public string Value { get; set; }
    }

    private sealed class RoomEntry
    {
        public string Name { get; set; }
        public List<InstanceEntry> Instances { get; set; }
    }

    private sealed class InstanceEntry
    {
        public string Name { get; set; }
        public string Object { get; set; }
        /// <summary>
        /// Only a flag: the creation code's text is kept in the instance's own .gml file.
        /// </summary>
        public bool CreationCode { get; set; }
    }

    private sealed class TimelineEntry
    {
        public string Name { get; set; }
        /// <summary>
        /// Steps of the moments, each of which becomes a moment named moment_&lt;step&gt;.
        /// </summary>
        public List<int> Moments { get; set; }
    }

    private sealed class ExtensionEntry
    {
        public string Name { get; set; }
        /// <summary>
        /// Functions are stored as the library's own type, serialized with the same options as the
        /// rest of the file.
        /// </summary>
        public List<GMExtensionFunction> Functions { get; set; }
        public List<string> Constants { get; set; }
    }
}
