/*
 * Adapts a comparison delegate to IComparer<T> so that a lambda can drive List.Sort; Compare
 * returns the delegate's result unchanged.
 */
using System;
using System.Collections.Generic;

namespace DalroMex.Feather.GML.Lexer {
    public sealed class GenericComparer<T> : IComparer<T> {
        private readonly Func<T, T, int> comparer;

        public GenericComparer(Func<T, T, int> comparer) {
            this.comparer = comparer;
        }

        public int Compare(T x, T y) {
            return comparer(x, y);
        }
    }
}
