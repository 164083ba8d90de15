/*
 * Declares Filter, a static method that takes a WatchItem list and a keyword string and returns a
 * List<WatchItem>.
 */
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    internal static class LadderAddressFilter
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<WatchItem> Filter(List<WatchItem> src, string keyword)
        {
            return null;
        }
    }
}
