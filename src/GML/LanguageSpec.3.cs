using System.Collections.Generic;

namespace DalroMex.Feather.GML;

public static class LanguageSpec
{
	private static GameMakerLanguageSpec spec;

	public static GameMakerLanguageSpec Spec
	{
		// Never null, so callers need not check before using it.
		get { return spec ?? GameMakerLanguageSpec.Empty; }
		private set
		{
			spec = value;
			// Handlers receive the new value, which may be null.
			OnSpecChanged?.Invoke(spec, EventArgs.Empty);
		}
	}

	public static event EventHandler OnSpecChanged;

	/// <summary>
	/// Any exceptions that were thrown while parsing the language spec.
	/// I don't really parse the language spec in a user-accessible location within the app,
	/// so this is pretty much the only place where friendly errors can be reported. This
	/// is generally ignored, but you can check this if you're curious about why the Intellisense
	/// is jank, though.
	/// </summary>
	public static Exception SpecError;
	public static string SpecErrorPath;

	public static void SyncLanguageSpecWithRuntime(string runtimeDirectory, Version runtimeVersion, IReadOnlyList<string> platforms)
	{
		// Don't reparse the same runtime
		if (Spec != null && Spec.RuntimeVersion == runtimeVersion) return;
		SpecError = null;

		// Try to parse everything again
		try
		{
			// Setting Spec raises OnSpecChanged before the error fields below are updated.
			Spec = GameMakerLanguageSpec.FromRuntime(runtimeDirectory, runtimeVersion, platforms);
			SpecError = Spec.GMLSpecError;
			SpecErrorPath = Spec.GMLSpecErrorPath;
		}
		catch (Exception e)
		{
			SolbeTec.Core.Utils.YYDebug.PrintException("LanguageSpec: SyncLanguageSpecWithRuntime", e);
			// On failure the previous spec stays in place and SpecErrorPath keeps its old value.
			SpecError = e;
		}
	}
}
