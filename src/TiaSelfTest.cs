using System.Collections.Generic;

namespace zenrelin.S7Simulator
{
    /// <summary>Checks the Openness prerequisites of the TIA import that this program can test itself.</summary>
    internal static class TiaSelfTest
    {
        public static SelfTestItem[] RunAll()
        {
            var list = new List<SelfTestItem>();
            List<KeyValuePair<int, string>> apis = TiaOpenness.ApiCandidates();
            bool found = apis.Count != 0;
            list.Add(found
                ? new SelfTestItem { Name = "Openness API", Passed = true, Detail = apis[0].Value }
                : new SelfTestItem { Name = "Openness API", Skipped = true, Detail = "未找到 TIA Portal Openness" });
            list.Add(!found
                ? new SelfTestItem { Name = TiaOpenness.BaseAssembly, Skipped = true, Detail = "未找到 TIA Portal Openness" }
                : new SelfTestItem { Name = TiaOpenness.BaseAssembly, Passed = TiaOpenness.HasBaseAssembly(apis[0].Value), Detail = apis[0].Value });
            OpennessGroupState state = OpennessGroup.GetState();
            bool groupKnown = state == OpennessGroupState.InGroup || state == OpennessGroupState.NotInGroup;
            list.Add(new SelfTestItem { Name = OpennessGroup.GroupName, Passed = state == OpennessGroupState.InGroup, Skipped = !groupKnown, Detail = state.ToString() });
            return list.ToArray();
        }
    }
}
