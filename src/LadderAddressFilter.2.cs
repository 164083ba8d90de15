/*
 * Returns a new list of the watch items whose address or remark contains the keyword, ignoring
 * case. A null source gives an empty list, and a null or empty keyword copies every item.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>Keyword filter for watch-table import (address or comment column).</summary>
    internal static class LadderAddressFilter
    {
        public static List<WatchItem> Filter(List<WatchItem> src, string keyword)
        {
            List<WatchItem> o = new List<WatchItem>();
            if (src == null)
                return o;
            if (String.IsNullOrEmpty(keyword))
            {
                foreach (WatchItem it in src) o.Add(it);
                return o;
            }
            foreach (WatchItem it in src)
            {
                // The remark is checked only when the address missed, so an item that matches both
                // is added once.
                bool hit = it.Address != null &&
                           it.Address.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!hit && it.Remark != null &&
                    it.Remark.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    hit = true;
                if (hit)
                    o.Add(it);
            }
            return o;
        }
    }
}
