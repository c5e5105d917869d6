/*
 * Adds IsNullOrEmpty to any sequence. It is true for null or for no elements, and reads at most
 * one element.
 */
using System.Collections.Generic;
using System.Linq;

namespace calbeTia {
    public static class ClsExtensions {
        //------------------
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) {
            return source == null || !source.Any();
        }
    }
}
