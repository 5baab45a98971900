using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace Feather.Logic.Utility;

public static class CoreResourcesUtility
{
    /// <summary>
    /// Looks up the name here, then in prefab projects, and returns null for any non-primary
    /// resource.
    /// </summary>
    public static ResourceBase FindPrimaryResourceByName(this GMProject project, string name, Type type)
    {
        var result = project.FindResourceByName(name);

        // Prefab projects are searched only from a non-prefab project, so recursion is one level
        // deep.
        if (result == null && !project.IsPrefabProject())
        {
            foreach (var prefabProject in project.PrefabProjects())
            {
                result = FindPrimaryResourceByName(prefabProject, name, type);
                if (result != null)
                    return result;
            }
        }

        // On a type mismatch the lookup is retried restricted to resources of the requested type.
        if (result != null && type != null && result.GetType() != type)
        {
            result = project.GetResourcesByType(type).FirstOrDefault(x => x.name == name);
        }

        // HON-77 - There's no 'primary' room UI, but if you drag a UI object in to a room
        // then the internal child will reference the 'primary' ID, but this makes all lookups
        // to this 'ID' return null. The quick hack/fix is to just special case return it.
        if (result != null && type == typeof(GMRoomUI))
            return result;

        // This wipes out 'reduced' resources. For example a prefab can
        // reference a sprite, but we don't ever want to return a 'reduced'
        // sprite for completions/etc. While it may or may not work, it's
        // something we need to think more carefully about.
        if (result != null && !result.IsPrimary)
            return null;

        return result;
    }
}
