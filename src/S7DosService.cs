using System;

namespace zenrelin.S7Simulator
{
    /// <summary>
    /// Siemens' S7DOS help service, installed with STEP 7 / TIA Portal. While it runs it can hold
    /// TCP port 102, so the simulator offers to stop it (and to start it again). Controlling a
    /// service needs an elevated process, which runs this as a command-line branch.
    /// </summary>
    internal static class S7DosService
    {
        internal const string ServiceName = "s7oiehsx64";

        /// <summary>Stops the service when it runs, starts it when it is stopped.</summary>
        internal static bool ToggleElevated(out string info)
        {
            try
            {
                string status = WindowsHost.ServiceStatus(ServiceName);
                if (status == null)
                {
                    info = "未安装 S7DOS 服务（" + ServiceName + "）";
                    return false;
                }
                bool running = status == "Running";
                WindowsHost.SetServiceStatus(ServiceName, !running);
                info = running ? "S7DOS 服务已停止，端口 102 已释放" : "S7DOS 服务已启动";
                return true;
            }
            catch (Exception ex)
            {
                info = ex.Message;
                return false;
            }
        }

        internal static void WriteResult(string path, bool ok, string info)
        {
            OpennessGroup.WriteResult(path, ok, info);
        }
    }
}
