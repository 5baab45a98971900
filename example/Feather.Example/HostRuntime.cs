using DalroMex.Feather;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using SolbeTec.Resources;

namespace Feather.Example;

/// <summary>
/// The host's side of the library, as the editor does it: it starts the library once for the
/// process, opens a project folder into the stand-in project, hands in the settings, gives each
/// code file's text, runs the background jobs the library enqueues (parsing among them) and
/// answers the message texts.
/// </summary>
public sealed class HostRuntime : IFeatherRuntime
{
    private static HostRuntime instance;

    private readonly Queue<BgJob> jobs = new();
    private readonly Dictionary<string, string> strings;
    private bool parseAllQueued;
    private HostSettings settings = new();

    public FeatherProject Project { get; private set; }
    public ProjectFolder Folder { get; private set; }
    public IFeatherSettings Settings => settings;
    public bool IsEnabled => settings.Enabled;
    public bool IsLspEnvironment => false;
    public float Progress { get; private set; }
    /// <summary>What the host printed for the user: messages, opened search results, created assets.</summary>
    public TextWriter Output { get; set; } = Console.Out;

    private HostRuntime(string runtimeFolder)
    {
        strings = File.ReadLines(System.IO.Path.Combine(runtimeFolder, "messages.txt"))
            .Where(x => x.StartsWith("GM"))
            .ToDictionary(x => "Feather_" + x[..x.IndexOf(' ')], x => x);
    }

    /// <summary>The process's runtime: the library takes one, so the first call starts it.</summary>
    public static HostRuntime Start()
    {
        if (instance != null)
            return instance;

        var runtimeFolder = System.IO.Path.Combine(AppContext.BaseDirectory, "runtime");
        instance = new HostRuntime(runtimeFolder);
        FeatherRuntime.Initialize(instance);
        DocumentHandler.AddActivator(resource => instance.Folder?.OpenDocument(resource));
        LanguageSpec.SyncLanguageSpecWithRuntime(runtimeFolder, new Version(1, 0), []);
        if (LanguageSpec.SpecError != null)
            throw new InvalidDataException($"{LanguageSpec.SpecErrorPath}: {LanguageSpec.SpecError.Message}");
        return instance;
    }

    /// <summary>Opens a project folder (closing the one open before) and waits for its first parse.</summary>
    public async Task<FeatherProject> Open(string folder)
    {
        Project?.Close();
        Project = null;
        jobs.Clear();
        parseAllQueued = false;
        settings = HostSettings.Load(folder);
        Folder = ProjectFolder.Load(folder);
        Project = await FeatherProject.FromGMProject(Folder.GMProject);
        RunJobs();
        return Project;
    }

    /// <summary>Runs the queued jobs, and those they queue, in order.</summary>
    public void RunJobs()
    {
        while (jobs.TryDequeue(out var job))
            job.Invoke();
    }

    public ResourceContext FindContext(string name) =>
        Project.Contexts.Where(x => x.OwnsScript).FirstOrDefault(x => x.Name.Replace(" ", "") == name.Replace(" ", ""))
        ?? throw new ArgumentException($"No resource '{name}' with code in the project.");

    public void ParseProject(bool mandatory)
    {
        // One full parse covers every request made before it runs.
        if (parseAllQueued)
            return;
        parseAllQueued = true;
        EnqueueJob(ct =>
        {
            parseAllQueued = false;
            Project?.ParseAll(mandatory, ct);
        });
    }

    public void ParseContext(ResourceContext context)
    {
        EnqueueJob(ct => Project?.ParseSingle(context, true, ct));
    }

    public void ClearDiagnostics(ResourceContext context)
    {
        context.Messages.Clear();
        context.QuickFixes.Clear();
    }

    public void SetAnalysisProgress(float progress, string title)
    {
        Progress = progress;
        if (title != null)
            Console.Error.WriteLine($"{title}: {progress:P0}");
    }

    public BgJob EnqueueJob(Action<CancellationToken> job)
    {
        var bgJob = new BgJob(job);
        jobs.Enqueue(bgJob);
        return bgJob;
    }

    public void HACK_FileCache_Remove(ResourceBase resource) => Folder.Forget(resource);

    public void HACK_FileCache_ProcessContentToSave() => Folder.SaveFiles();

    public void HACK_CreateAsset(string assetType, string name)
    {
        var type = typeof(ResourceBase).Assembly.GetType("SolbeTec.Resources." + assetType)
            ?? throw new ArgumentException($"Unknown asset kind '{assetType}'.");
        var asset = (ResourceBase)Activator.CreateInstance(type);
        asset.name = name;
        Folder.GMProject.AddResource(asset);
        Folder.Save();
        Output.WriteLine($"Created {assetType} '{name}'.");
    }

    public void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource)
    {
        Output.WriteLine($"Open {resource.name}{(subresource == null ? "" : " : " + subresource.name)}");
    }

    public void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext)
    {
        // The console has no cursor over a message; it tells which resource is analysed afresh.
        Console.Error.WriteLine($"Analysing {resourceContext.Name}");
    }

    public string HACK_Language_GetString(string key) => strings.GetValueOrDefault(key, key);

    public void HACK_NotifyAddNewProperty(GMObject gmObject, string name, eObjectPropertyType type, object value)
    {
        Folder.Save();
        Output.WriteLine($"Added variable definition '{name}' ({type}) to {gmObject.name}.");
    }

    public void ShowMessage(string title, string content)
    {
        Output.WriteLine($"{HACK_Language_GetString(title)}: {content}");
    }
}
