using SolbeTec.Resources;

using DalroMex.Feather.Config;

using System.Runtime.CompilerServices;
using System.Threading;

using Feather.Logic.Utility;


namespace DalroMex.Feather;

/// <summary>
/// Cross-project globals.
/// This allows the Server to respond to project events.
/// It installs an instance of IDalroMexFeatherRuntime<LspProject> that:
/// - Receives IDE project events and translates them into LSP notifications
/// - Keeps track of all opened projects and guarantees one FeatherProject object for each one.
/// - Remembers project settings so if the LSP restarts they don't get lost
///
/// This is universal to all clients (VSCode, VS, etc), but may receive custom
/// instructions from them via IFeatherProject.ServerOptions, which are returned by the
/// language server on each request in a project-specific way.
/// </summary>
public static class FeatherRuntime
{
	/// <summary>
	/// Every member except Initialize dereferences this, so any call before Initialize throws a
	/// NullReferenceException.
	/// </summary>
	static IFeatherRuntime? impl;

	// populated by LSP
	/// <summary>
	/// Currently LSP-loaded Project. Will be nonnull after initialization completes.
	/// </summary>
	public static FeatherProject? Project => impl!.Project;
	public static IFeatherSettings Settings => impl!.Settings;

	// Frankly always true right now, but it will need to be false in some cases in the future.
	// You should never decide to use one of these APIs based upon this value, only use it to turn
	// off optional features. Data structure long-term correctness isn't guaranteed by it.
	// Feather.Logic is expected to continue to accept calls in a somewhat-valid state
	// and to deliver data structures in a valid state.
	public static bool IsEnabled => impl!.IsEnabled;

	public static bool IsLspEnvironment => impl!.IsLspEnvironment;

	/// <summary>
	/// One-time setup. A second call throws, even with the same instance.
	/// </summary>
	public static void Initialize(IFeatherRuntime newImpl)
	{
		if (newImpl is null)
		{
			throw new ArgumentNullException(nameof(newImpl));
		}

		if (impl is not null)
		{
			throw new InvalidOperationException("Already initialized");
		}

		impl = newImpl;
	}


	/// <summary>
	/// Runs the project-file XML loader & migrator.
	/// Call when the project settings UI requests loading immediately.
	/// </summary>
	/// <remarks>
	/// Never call during Analysis commands, only from LanguageServer/Background thread or the language server startup.
	/// Noop when IDalroMexRuntime.IsEnabled is false.
	/// </remarks>
	/// <exception cref="InvalidOperationException">Called from Analysis, or instance creation with an invalid path.</exception>
	public static void ParseProject(bool mandatory)
	{
		impl!.ParseProject(mandatory);
	}

	public static void ParseContext(ResourceContext context)
	{
		impl!.ParseContext(context);
	}

	public static void ClearDiagnostics(ResourceContext context)
	{
		impl!.ClearDiagnostics(context);
	}

	public static void SetAnalysisProgress(float progress, string? title = null)
	{
		impl!.SetAnalysisProgress(progress, title);
	}

	/// <summary>
	/// The returned BgJob lets the caller cancel the job or await its completion.
	/// </summary>
	public static BgJob EnqueueJob(Action<CancellationToken> job)
	{
		return impl!.EnqueueJob(job);
	}



	// Hacks
	public static void HACK_FileCache_Remove(ResourceBase resource)
	{
		impl!.HACK_FileCache_Remove(resource);
	}

	public static void HACK_CreateAsset(string assetType, string name)
	{
		impl!.HACK_CreateAsset(assetType, name);
	}

	public static void HACK_OpenSearchResult(ResourceBase resource, ResourceBase subresource)
	{
		impl!.HACK_OpenSearchResult(resource, subresource);
	}

	public static void HACK_MessageHighlighter_ResetCursorTracking(ResourceContext resourceContext)
	{
		impl!.HACK_MessageHighlighter_ResetCursorTracking(resourceContext);
	}

	public static string HACK_Language_GetString(string key)
	{
		return impl!.HACK_Language_GetString(key);
	}

	public static void HACK_NotifyAddNewProperty(GMObject gmObject, string name, eObjectPropertyType type, object value)
	{
		impl!.HACK_NotifyAddNewProperty(gmObject, name, type, value);
	}

	public static void ShowMessage(string title, string content)
	{
		impl!.ShowMessage(title, content);
	}

	public static void HACK_FileCache_ProcessContentToSave()
	{
		impl!.HACK_FileCache_ProcessContentToSave();
	}
}
