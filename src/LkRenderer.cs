/*
 * Maps internal type names to the names shown in ladder displays through a single stateless
 * switch; unknown names pass through unchanged.
 */
namespace zenrelin.S7Simulator
{
    /// <summary>梯形图显示用的名称格式。</summary>
    internal static class LkRenderer
    {
        /// <summary>内部类型名转显示名（D_INT→DINT、L_REAL→LREAL、DT→REAL），其余原样返回。</summary>
        public static string FormatInternalTypeName(string t)
        {
            switch (t) { case "D_INT": return "DINT"; case "L_REAL": return "LREAL"; case "DT": return "REAL"; default: return t; }
        }
    }
}
