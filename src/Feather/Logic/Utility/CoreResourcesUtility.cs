/*
 * Looks up a resource by name, falling back to each prefab project in turn when the project itself
 * has none and is not a prefab project. If the name matches a resource of a different type, the
 * project is searched again among resources of the requested type. Non-primary results become
 * null, except when GMRoomUI is requested.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace Feather.Logic.Utility
{
    public static class CoreResourcesUtility
    {
        public static ResourceBase FindPrimaryResourceByName(this GMProject project, string name, Type type)
        {
            var resource = project.FindResourceByName(name);

            if (resource is null && !project.IsPrefabProject())
            {
                foreach (var project2 in project.PrefabProjects())
                {
                    resource = FindPrimaryResourceByName(project2, name, type);
                    if (resource != null)
                    {
                        return resource;
                    }
                }
            }

            if (resource != null && type != null && resource.GetType() != type)
            {
                resource = project.GetResourcesByType(type).FirstOrDefault(x => x.name == name);
            }
            if(resource != null && type == typeof(GMRoomUI))
            {
                return resource;
            }

            if (resource != null && !resource.IsPrimary)
            {
                return null;
            }

            return resource;
        }
    }
}
