using System;
using System.IO;
using System.Text;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// TIA Portal's Openness user group: a user must be in it before Openness lets a program attach
    /// to TIA Portal. Adding a user needs an elevated process, which runs this as a command-line
    /// branch and reports through a result file.
    /// </summary>
    internal static class OpennessGroup
    {
        internal const string GroupName = "Siemens TIA Openness";

        internal static string CurrentUser
        {
            get { return Environment.UserName; }
        }

        internal static OpennessGroupState GetState()
        {
            try
            {
                if (TiaOpenness.ApiCandidates().Count == 0) return OpennessGroupState.NoTia;
                if (!WindowsHost.GroupExists(GroupName)) return OpennessGroupState.NoGroup;
                return WindowsHost.IsGroupMember(GroupName, CurrentUser) ? OpennessGroupState.InGroup : OpennessGroupState.NotInGroup;
            }
            catch
            {
                return OpennessGroupState.Unknown;
            }
        }

        /// <summary>Adds the current user to the group; info tells what happened.</summary>
        internal static bool AddCurrentUser(out string info)
        {
            try
            {
                if (!WindowsHost.GroupExists(GroupName))
                {
                    info = "未找到用户组 " + GroupName + "（未安装 TIA Portal Openness）";
                    return false;
                }
                if (WindowsHost.IsGroupMember(GroupName, CurrentUser))
                {
                    info = CurrentUser + " 已在 " + GroupName + " 组中";
                    return true;
                }
                WindowsHost.AddGroupMember(GroupName, CurrentUser);
                info = "已将 " + CurrentUser + " 加入 " + GroupName + "，重新登录 Windows 后生效";
                return true;
            }
            catch (Exception ex)
            {
                info = ex.Message;
                return false;
            }
        }

        /// <summary>Result file of an elevated branch: "1" or "0" on the first line, then the info text.</summary>
        internal static void WriteResult(string path, bool ok, string info)
        {
            File.WriteAllText(path, (ok ? "1" : "0") + Environment.NewLine + (info ?? ""), Encoding.UTF8);
        }
    }
}
