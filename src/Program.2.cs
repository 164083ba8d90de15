using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    internal static class Program
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [STAThread]
        private static void Main(string[] args)
        {
            // Setting OutputEncoding can throw IOException when the process has no usable console,
            // which is common for a Windows Forms start. The exception is swallowed so the window
            // can still open.
            try
            {
                Console.OutputEncoding = System.Text.Encoding.UTF8;
            }
            catch
            {
            }
            // Both calls must run before any window is created. SetCompatibleTextRenderingDefault
            // throws InvalidOperationException once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The switches are tested in order and every branch returns, so a single start
            // performs at most one action.
            if (args.Length >= 2 && args[0] == "")
            {
                string groupMessage;
                // args[1] is handed to WriteResult as the destination for the outcome. The exit
                // code is 0 on success and 1 on failure, so a calling process can check the
                // result.
                bool groupOk = OpennessGroup.AddCurrentUser(out groupMessage);
                OpennessGroup.WriteResult(args[1], groupOk, groupMessage);
                Environment.ExitCode = groupOk ? 0 : 1;
                return;
            }

            if (args.Length >= 2 && args[0] == "")
            {
                string serviceMessage;
                bool serviceOk = S7DosService.ToggleElevated(out serviceMessage);
                S7DosService.WriteResult(args[1], serviceOk, serviceMessage);
                Environment.ExitCode = serviceOk ? 0 : 1;
                return;
            }

            if (args.Length != 0 && args[0] == "")
            {
                SelfTestItem[] sclItems = SclSelfTest.RunAll();
                int sclFailed = 0;
                foreach (SelfTestItem item in sclItems)
                {
                    string prefix = item.Skipped ? "" : (item.Passed ? "" : "");
                    Console.WriteLine(prefix + item.Name + "" + item.Detail);
                    // Skipped items are printed but never counted as failures. A run with only
                    // passed and skipped items exits with 0.
                    if (!item.Passed && !item.Skipped)
                    {
                        sclFailed++;
                    }
                }
                Console.WriteLine("" + sclItems.Length + "" + sclFailed + "");
                Environment.ExitCode = sclFailed != 0 ? 1 : 0;
                return;
            }

            if (args.Length != 0 && args[0] == "")
            {
                SelfTestItem[] tiaItems = TiaSelfTest.RunAll();
                int tiaFailed = 0;
                foreach (SelfTestItem item in tiaItems)
                {
                    string prefix = item.Skipped ? "" : (item.Passed ? "" : "");
                    Console.WriteLine(prefix + item.Name + "" + item.Detail);
                    if (!item.Passed && !item.Skipped)
                    {
                        tiaFailed++;
                    }
                }
                Console.WriteLine("");

                List<KeyValuePair<int, string>> candidates = TiaOpenness.ApiCandidates();
                // A null or empty candidate list prints one line in place of the loop.
                if (candidates == null || candidates.Count == 0)
                {
                    Console.WriteLine("");
                }
                else
                {
                    for (int index = 0; index < candidates.Count; index++)
                    {
                        int key = candidates[index].Key;
                        // The key is split into major and minor parts. For example, 1701 prints
                        // major 17 and minor 1, while 1700 prints only 17 because a zero minor is
                        // left out.
                        string minor = key % 100 != 0 ? "" + (key % 100).ToString() : "";
                        string state = TiaOpenness.HasBaseAssembly(candidates[index].Value) ? "" : "";
                        Console.WriteLine("" + (index + 1).ToString() + "" + (key / 100).ToString() + minor + state + "" + candidates[index].Value);
                    }
                }

                Console.WriteLine("" + tiaItems.Length.ToString() + "" + tiaFailed.ToString() + "");
                Environment.ExitCode = tiaFailed != 0 ? 1 : 0;
                return;
            }

            // This is reached only when no switch matched, and it blocks until the main form
            // closes.
            Application.Run(new FrmMain());
        }
    }
}
