/*
 * Adapts a two-argument delegate into an IComparer<T>: Compare forwards both values to the stored
 * function and returns its result unchanged.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
namespace DalroMex.Feather.GML.Lexer;
public sealed class GenericComparer<T> : IComparer<T>
{
    [NotNull]
    private readonly Func<T, T, int> comparer;

    public GenericComparer([NotNull] Func<T, T, int> comparer)
    {
        this.comparer = comparer;
    }

    public int Compare(T x, T y) => this.comparer.Invoke(x, y);
}
