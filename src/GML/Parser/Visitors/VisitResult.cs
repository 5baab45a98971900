namespace DalroMex.Feather.GML.Parser.Visitors;

/// <summary>
/// Return values of the int visitors. ContextualVisitor returns 0 from every node and no walker
/// reads a child's result, so the value only documents intent: Stop tells that the override has
/// visited the children it wants itself (or skips them) instead of handing the node to base.Visit.
/// </summary>
public static class VisitResult
{
    public const int Continue = 0;
    public const int Stop = 1;
}
