using System;
using System.Collections.Generic;
using System.Linq;

namespace zenrelin.S7Simulator
{
    /// <summary>Checks of the SCL tool chain in this build; each check is one SelfTestItem.</summary>
    internal static class SclSelfTest
    {
        public static SelfTestItem[] RunAll()
        {
            var list = new List<SelfTestItem>();
            Check(list, "SclLexer", () =>
            {
                var t = SclLexer.Tokenize("IF %I0.0 AND #x > 16#0F THEN \"Q\" := 'a'; END_IF; // c");
                string kinds = string.Join(",", t.Select(k => k.Kind.ToString()));
                const string want = "Keyword,Address,Keyword,Ident,Symbol,Number,Keyword,String,Symbol,String,Symbol,Keyword,Symbol";
                if (kinds != want) throw new InvalidOperationException(kinds);
                return t.Count + " tokens";
            });
            list.Add(new SelfTestItem { Name = "SclCompletion", Skipped = true, Detail = "not in this build" });
            return list.ToArray();
        }

        private static void Check(List<SelfTestItem> list, string name, Func<string> run)
        {
            try
            {
                list.Add(new SelfTestItem { Name = name, Passed = true, Detail = run() });
            }
            catch (Exception ex)
            {
                list.Add(new SelfTestItem { Name = name, Passed = false, Detail = ex.Message });
            }
        }
    }
}
