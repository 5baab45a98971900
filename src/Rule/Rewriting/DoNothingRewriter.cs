/*
 * A rewrite visitor adding no overrides, relying entirely on base behaviour.
 */
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.Rewriting;

internal sealed class DoNothingRewriter : RewriteVisitor;
