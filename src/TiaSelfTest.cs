/*
 * Builds the self-test results for the TIA import: a registered Openness API, its base assembly,
 * the Openness group state, and PLCs in a running TIA Portal. Only the newest registered API
 * folder is examined, and checks whose prerequisites are missing are marked skipped.
 */
using System;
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
            // Any state other than the two definite ones is reported as skipped, with the state
            // name as detail.
            bool groupKnown = state == OpennessGroupState.InGroup || state == OpennessGroupState.NotInGroup;
            list.Add(new SelfTestItem { Name = OpennessGroup.GroupName, Passed = state == OpennessGroupState.InGroup, Skipped = !groupKnown, Detail = state.ToString() });
            // Attaching is attempted only when the base assembly exists in the newest folder.
            list.Add(!found || !TiaOpenness.HasBaseAssembly(apis[0].Value)
                ? new SelfTestItem { Name = "TIA Portal PLC", Skipped = true, Detail = "未找到 TIA Portal Openness" }
                : PlcList(apis[0].Value));
            return list.ToArray();
        }

        /// <summary>载入 API，连到正在运行的 TIA Portal 并列出其 PLC；TIA Portal 没在运行时跳过。</summary>
        private static SelfTestItem PlcList(string folder)
        {
            try
            {
                using (IDisposable portal = TiaOpenness.Attach(folder))
                {
                    // A null handle means no TIA Portal is running, which is a skip, not a
                    // failure.
                    if (portal == null) return new SelfTestItem { Name = "TIA Portal PLC", Skipped = true, Detail = "TIA Portal 没有在运行" };
                    List<PlcUnit> plcs = TiaOpenness.ListPlcs(portal);
                    return new SelfTestItem { Name = "TIA Portal PLC", Passed = plcs.Count != 0, Detail = string.Join(", ", plcs) };
                }
            }
            catch (Exception ex) { return new SelfTestItem { Name = "TIA Portal PLC", Detail = (ex.InnerException ?? ex).Message }; }
        }
    }
}
