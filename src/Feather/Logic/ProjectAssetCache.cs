/*
 * Keeps a static map from name to resource for the one open project, for callers that need to find
 * project assets by name. OpenProject closes any earlier project, subscribes to resource add and
 * remove events, the project's name change and changes to its forced prefab references, then
 * builds the map. Each of those notifications clears the map and rebuilds it, and
 * OnCacheInvalidated fires after every rebuild. CloseProject unsubscribes and drops both the map
 * and the project, after which lookups return false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Resources;

namespace Feather.Logic
{
    public static class ProjectAssetCache
    {
        private static Dictionary<string, ResourceBase> projectAssets;
        private static GMProject openProject;
        public static IReadOnlyCollection<ResourceBase> Values => projectAssets?.Values;

        public static event Action OnCacheInvalidated;

        public static void OpenProject(GMProject project)
        {
            if (openProject != null)
                CloseProject();

            // A null project throws here, after any earlier project has already been closed, so
            // the cache is left empty.
            openProject = project ?? throw new ArgumentNullException(nameof(project));
            openProject.OnResourceAdded += Project_OnChange;
            openProject.OnResourceRemoved += Project_OnChange;
            openProject.StartWatchingForChange(Project_OnNameChange, "name");
            openProject.ForcedPrefabProjectReferences.StartWatchingForChange(Project_Prefabs_OnChange);
            Refresh();
        }

        public static void CloseProject()
        {
            if (openProject != null)
            {
                openProject.ForcedPrefabProjectReferences.StopWatchingForChange(Project_Prefabs_OnChange);
                openProject.StopWatchingForChange(Project_OnNameChange, "name");
                openProject.OnResourceRemoved -= Project_OnChange;
                openProject.OnResourceAdded -= Project_OnChange;
            }

            // Values also reads null from here until another project is opened.
            projectAssets = null;
            openProject = null;
        }

        public static bool Exists(string name)
        {
            if (projectAssets is null)
                return false;

            return projectAssets.ContainsKey(name);
        }

        public static bool TryGetValue(string name, out ResourceBase result)
        {
            if (projectAssets is null)
            {
                result = null;
                return false;
            }

            return projectAssets.TryGetValue(name, out result);
        }

        private static void Project_OnChange(ResourceBase res)
        {
            // Clearing first is required because Refresh returns early while a map exists.
            projectAssets = null;
            Refresh();
        }

        private static void Project_OnNameChange(object sender, string property)
        {
            projectAssets = null;
            Refresh();
        }

        private static void Project_Prefabs_OnChange(object sender, string property)
        {
            projectAssets = null;
            Refresh();
        }

        private static void Refresh()
        {
            if (projectAssets != null)
                return;

            // The IsPrimary filter applies only to the project's own and remote resources; prefab
            // projects, audio groups and room instances are added unfiltered.
            List<ResourceBase> assets = openProject
                .GetProjectResources(ContainerSorting.None)
                .Concat(openProject.FindRemoteResources())
                .Where(x => x.IsPrimary)
                .Concat(openProject.PrefabProjects())
                .Concat(openProject.AudioGroups)
                .Concat(openProject.GetResources(ContainerSorting.None, true).OfType<GMRInstance>())
                .ToList();
            projectAssets = new();
            // On a duplicate name the later entry overwrites the earlier one, so a room instance
            // wins over an asset of the same name.
            foreach (var asset in assets)
                projectAssets[asset.name] = asset;

            OnCacheInvalidated?.Invoke();
        }
    }
}
