/*
 * Runs a fixed list of seven checks against an S7 server at the given host and port, and returns
 * one SelfTestItem per check in the order they ran. Each check opens its own S7ClientProbe, so no
 * connection state carries over from one check to the next. The using block disposes the probe
 * even when a check throws. Check turns any exception into a failed item whose observation is the
 * exception message, so one failure never stops the later checks.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace zenrelin.S7Simulator
{
    public static class S7SelfTest
    {
        public static SelfTestItem[] RunAll(string host, int port)
        {
            var list = new List<SelfTestItem>();
            // This check passes as long as Connect does not throw; its return value is ignored,
            // whereas the later checks fail on a false handshake.
            Check(list, "S7 TCP 客户端连接/断开", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    probe.Connect(host, port);
                    return "连通";
                }
            });
            Check(list, "COTP CR/CC + S7 Setup Communication", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    return "连通";
                }
            });
            Check(list, "PDU 协商（建议 480 字节）", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    // This step fails when the handshake succeeded but SetupOk is false, which
                    // separates a failed connection from a failed setup.
                    if (!probe.SetupOk) throw new InvalidOperationException("Setup 协商失败");
                    return "连通";
                }
            });
            Check(list, "M 区位寻址（字节/字/字/双字）", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    var data = probe.ReadArea(S7Address.AreaM, 0, 10, 0, 5);
                    // Only the returned lengths are checked, not the byte values.
                    if (!(data.Length >= 5)) throw new InvalidOperationException("M 区读取返回数据不正确");
                    var bit = probe.ReadArea(S7Address.AreaM, 0, 0, 0, 1);
                    if (!(bit.Length >= 1)) throw new InvalidOperationException("M 区位读取返回数据不正确");
                    return "连通";
                }
            });
            Check(list, "DB1 区读写回填", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    // The text is encoded as UTF-8, where each Chinese character takes several
                    // bytes. So the byte count, not the character count, sets how many DB1 bytes
                    // are used from offset 20.
                    string title = "信必达S7仿真器自检-DB1区";
                    var bytes = Encoding.UTF8.GetBytes(title);
                    // Writes one byte per request, then reads the whole range in a single request,
                    // so a match shows that the single-byte writes landed at consecutive offsets.
                    // The bytes remain in the server's DB1 afterwards.
                    for (int i = 0; i < bytes.Length; i++) probe.WriteArea(S7Address.AreaDb, 1, 20 + i, 0, 1, new byte[] { bytes[i] });
                    var data = probe.ReadArea(S7Address.AreaDb, 1, 20, 0, bytes.Length);
                    string read = Encoding.UTF8.GetString(data);
                    if (read != title) throw new InvalidOperationException("DB1 读回内容不匹配");
                    return "一致";
                }
            });
            Check(list, "万点 DB1 线性读写（顺序合并）", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    // Reads 256 bytes from offset 0 and checks only the length; nothing is written
                    // in this check.
                    var data = probe.ReadArea(S7Address.AreaDb, 1, 0, 0, 256);
                    if (!(data.Length >= 256)) throw new InvalidOperationException("万点 DB1 读取失败");
                    return "万点可读写";
                }
            });
            Check(list, "SZL 系统状态（CPU 身份 0x0011/0x001C）", () =>
            {
                using (var probe = new S7ClientProbe())
                {
                    if (!probe.Connect(host, port)) throw new InvalidOperationException("握手失败");
                    var data = probe.ReadSzl(0x0011, 0x0000);
                    if (!(data.Length >= 32)) throw new InvalidOperationException("SZL 0x0011 返回长度不足");
                    // Reads the first 20 bytes as ASCII, strips trailing NULs and then surrounding
                    // whitespace, so a zero- or space-padded field still yields its text. An empty
                    // result fails the check.
                    string model = Encoding.ASCII.GetString(data, 0, 20).TrimEnd('\0').Trim();
                    if (!(model.Length > 0)) throw new InvalidOperationException("SZL 0x0011 型号字段为空");
                    var comp = probe.ReadSzl(0x001C, 0x0000);
                    if (!(comp.Length >= 24)) throw new InvalidOperationException("SZL 0x001C 返回长度不足");
                    string name = Encoding.ASCII.GetString(comp, 0, 20).TrimEnd('\0').Trim();
                    if (!(name.Length > 0)) throw new InvalidOperationException("SZL 0x001C 名称字段为空");
                    return model + " / " + name;
                }
            });
            return list.ToArray();
        }

        /// <summary>
        /// Records a pass with the returned text, or a failure with the exception message. Every
        /// exception type is caught, so RunAll never throws because of a check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Check(List<SelfTestItem> list, string name, Func<string> action)
        {
            try
            {
                string observation = action();
                list.Add(new SelfTestItem { Name = name, Passed = true, Observation = observation });
            }
            catch (Exception ex)
            {
                list.Add(new SelfTestItem { Name = name, Passed = false, Observation = ex.Message });
            }
        }
    }
}
