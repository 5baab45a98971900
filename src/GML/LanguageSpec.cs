/*
 * Holds the process-wide language definition used by the editor. SyncLanguageSpecWithRuntime
 * parses the definition from a runtime directory and keeps the unfiltered copy. It then publishes
 * a view filtered for the current build target. SetTargetIsGmrt re-derives that view from the kept
 * copy without parsing again. Every replacement raises OnSpecChanged. IsFeatureFlagSatisfied lets
 * callers check single items against the same target setting.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace DalroMex.Feather.GML;

public static class LanguageSpec
{
    /// <summary>
    /// The IGMLHideableItem.FeatureFlag value that identifies the "gmrt" feature.
    /// </summary>
    public const string GmrtFeatureFlag = "gmrt";

    public static event EventHandler OnSpecChanged;
    public static GameMakerLanguageSpec Spec
    {
        // Readers never see null; before any load, or after a failed first load, they get
        // GameMakerLanguageSpec.Empty.
        get { return spec ?? GameMakerLanguageSpec.Empty; }
        private set
        {
            spec = value;
            // Subscribers receive the new spec as the sender argument.
            OnSpecChanged?.Invoke(spec, EventArgs.Empty);
        }
    }

    // The unfiltered spec parsed from the runtime, retained so the view can be
    // re-filtered when the target changes without re-parsing from disk.
    private static GameMakerLanguageSpec fullSpec;
    private static GameMakerLanguageSpec spec;
    public static Exception SpecError;
    public static string SpecErrorPath;

    /// <summary>
    /// True when the build target is the GMRT runtime. Instructions
    /// and identifiers flagged with the "gmrt" feature flag are only part of the
    /// GML spec in that case.
    /// </summary>
    public static bool TargetIsGmrt { get; private set; } = false;

    /// <summary>
    /// Updates the build target. Re-filters the loaded spec view if it changed.
    /// </summary>
    public static void SetTargetIsGmrt(bool targetIsGmrt)
    {
        // Repeated calls with the same value do nothing and raise no change event.
        if (TargetIsGmrt == targetIsGmrt)
            return;
        TargetIsGmrt = targetIsGmrt;

        // Re-filtering is skipped when nothing is loaded yet or when the spec has no GMRT-only
        // entries, because the view would not change.
        if (fullSpec != null && fullSpec.HasGmrtOnlyEntries)
            Spec = fullSpec.ForTarget(targetIsGmrt);
    }

    /// <summary>
    /// Returns true if the given item is gated behind the "gmrt"
    /// feature flag (i.e. it should only exist when targeting the GMRT runtime).
    /// </summary>
    public static bool IsGmrtOnly(IGMLHideableItem item) =>
        string.Equals(item?.FeatureFlag, GmrtFeatureFlag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true if the item is available with the current target. Items with
    /// no feature flag are always available.
    /// </summary>
    public static bool IsFeatureFlagSatisfied(IGMLHideableItem item, Func<string, bool> isFeatureEnabled)
    {
        // The GMRT flag is compared ignoring case and answered from TargetIsGmrt. Other flags are
        // left to the caller's isFeatureEnabled delegate.
        if (string.IsNullOrEmpty(item?.FeatureFlag))
            return true;
        if (IsGmrtOnly(item))
            return TargetIsGmrt;
        return isFeatureEnabled(item.FeatureFlag);
    }

    /// <summary>
    /// Ensures that the parsed language spec matches the loaded runtime.
    /// </summary>
    public static void SyncLanguageSpecWithRuntime(string runtimeDirectory, Version runtimeVersion, IReadOnlyList<string> platforms)
    {
        //Reparse the spec if needed
        if (Spec != null && Spec.RuntimeVersion == runtimeVersion)
            return;

        // SpecError is cleared before each reload attempt, so it only reflects the latest attempt.
        SpecError = null;
        try
        {
            fullSpec = GameMakerLanguageSpec.FromRuntime(runtimeDirectory, runtimeVersion, platforms);
            Spec = fullSpec.ForTarget(TargetIsGmrt);

            SpecError = Spec.GMLSpecError;
            SpecErrorPath = Spec.GMLSpecErrorPath;
        }
        catch (Exception ex)
        {
            // If parsing throws, the exception is logged and stored in SpecError, and the
            // previously published Spec stays in place.
            YYDebug.PrintException("LanguageSpec: SyncLanguageSpecWithRuntime", ex);
            SpecError = ex;
        }
    }
}
