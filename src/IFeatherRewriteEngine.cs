/*
 * Declares ways to run a rewrite visitor over all resources, over one resource context, or to
 * produce a workspace edit.
 */
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather
{
	public interface IFeatherRewriteEngine
	{
		void ApplyToAll(RewriteVisitor visitor, bool notifyUser = true);

		bool ApplyTo(ResourceContext context, RewriteVisitor visitor, bool notifyUser = true, bool reparse = true);

		object GenerateWorkspaceEdit(RewriteVisitor visitor, bool notifyUser = true);
	}
}
