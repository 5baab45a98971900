/*
 * Finds, once per process, every concrete ContextualVisitor subclass in this assembly that is
 * marked with GmlVisitorAttribute, and compiles a factory for each. YieldVisitorsFor then builds a
 * fresh instance of each such visitor bound to one ResourceContext.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace DalroMex.Feather.GML.Parser.Visitors;

internal static class VisitorsCache
{
    private static readonly IReadOnlyList<Func<ResourceContext, ContextualVisitor>> LintRuleTypes;

    static VisitorsCache()
    {
        var constructorargs = new Type[] { typeof(ResourceContext) };
        var baseType = typeof(ContextualVisitor);

        List<Func<ResourceContext, ContextualVisitor>> types = [];

        var assemblyTypes = typeof(VisitorsCache).Assembly.GetTypes();
        foreach (var assemblyType in assemblyTypes)
        {
            if (!baseType.IsAssignableFrom(assemblyType))
                continue;

            if (assemblyType.IsAbstract)
                continue;

            // Only marked types are collected, so a subclass without the attribute is never
            // created here.
            if (assemblyType.GetCustomAttribute<GmlVisitorAttribute>() is null)
                continue;

            // GetConstructor with a type array finds only public instance constructors, so a
            // marked visitor needs a public constructor taking exactly a ResourceContext.
            // Otherwise the static constructor throws, which surfaces as a
            // TypeInitializationException on first use.
            var constructorinfo = assemblyType.GetConstructor(constructorargs);
            if (constructorinfo == null)
                throw new InvalidOperationException($"Unable to find suitable ctor for lint rule visitor '{assemblyType.FullName}'.");

            // The expression tree compiles to a direct constructor call, so YieldVisitorsFor uses
            // no reflection.
            var parameter = Expression.Parameter(typeof(ResourceContext));
            Expression<Func<ResourceContext, ContextualVisitor>> lambda = Expression.Lambda<Func<ResourceContext, ContextualVisitor>>(
                Expression.New(constructorinfo, parameter), parameter);
            types.Add(lambda.Compile());
        }

        LintRuleTypes = types;
    }

    public static IReadOnlyList<ContextualVisitor> YieldVisitorsFor(ResourceContext context)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var visitors = new ContextualVisitor[LintRuleTypes.Count];

        for (int i = 0; i < LintRuleTypes.Count; i++)
        {
            var type = LintRuleTypes[i];

            // Each call creates new visitors, one per factory, in the order the types were found.
            visitors[i] = type.Invoke(context);
        }

        return visitors;
    }
}

public sealed class GmlVisitorAttribute : Attribute
{
    public GmlVisitorAttribute()
    {
    }
}
