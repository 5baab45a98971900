/*
 * Abstract base for code that reads and writes a resource's text, plus a static registry of
 * factories that picks the handler for a resource by trying each factory in the order it was
 * added.
 */
namespace DalroMex.Feather;

public abstract class DocumentHandler {
  public abstract string GetContents();
  public abstract void SetContents(string value);

  public abstract string Path {get;}
  public SolbeTec.Resources.ResourceBase Resource {get;}

  protected DocumentHandler(SolbeTec.Resources.ResourceBase resource) {
    Resource = resource ?? 
    throw new System.ArgumentException("Resource ID cannot be empty", nameof(resource));
  }

  public static DocumentHandler ResolveFor(ResourceContext context) {
    return context == null
      ? throw new System.ArgumentNullException(nameof(context))
      : ResolveFor(context.Container);
  }

  /// <summary>
  /// Process-wide list shared by every caller; earlier registrations take priority in ResolveFor.
  /// </summary>
  private static readonly System.Collections.Generic.List<System.Func<SolbeTec.Resources.ResourceBase, DocumentHandler>>
    activators = new System.Collections.Generic.List<System.Func<SolbeTec.Resources.ResourceBase, DocumentHandler>>();

  public static void AddActivator(
    System.Func<SolbeTec.Resources.ResourceBase, DocumentHandler> activator) {
    if (activator == null) {
      throw new System.ArgumentNullException(nameof(activator));
    }

    activators.Add(activator);
  }

  /// <summary>
  /// Returns the first non-null handler from the factories in registration order, or null if none
  /// match or none are registered.
  /// </summary>
  public static DocumentHandler ResolveFor(SolbeTec.Resources.ResourceBase controller) {
    for (int index = 0; index < activators.Count; index++) {
      var item = activators[index].Invoke(controller);
      if (item != null) return item;
    }
    return null;
  }
}
