/*
 * Main compares args[0] with strings from Bootstrap.KX0HrYNeb and runs the first matching headless
 * job. Each job sets Environment.ExitCode and returns before any window is created. FrmMain starts
 * only when no job matches. The two self-test branches print one line per SelfTestItem and count
 * failures. The two branches that need two arguments pass args[1], the success flag and the info
 * text to a WriteResult call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace zenrelin.S7Simulator
{
    static class Program
    {
        /// <summary>
        /// 两个 selftest 以 Environment.ExitCode 返回 0(全通过)/1(有失败)。
        /// </summary>
        [STAThread]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Main(string[] args)
        {
            // The catch ignores any exception, so a failed switch to UTF-8 console output never
            // stops startup.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unlike the other self-test, this branch also lists TiaOpenness.ApiCandidates before
            // the summary line.
            if (args.Length >= 1 && args[0] == Bootstrap.KX0HrYNeb(53568))
            {
                SelfTestItem[] r = TiaSelfTest.RunAll();
                int failed = 0;
                foreach (SelfTestItem t in r)
                {
                    // Skipped is checked before Passed, so a skipped item gets its own prefix even
                    // if Passed is false.
                    Console.WriteLine((t.Skipped ? Bootstrap.KX0HrYNeb(53496) : t.Passed ? Bootstrap.KX0HrYNeb(53478) : Bootstrap.KX0HrYNeb(53460))
                        + t.Name + Bootstrap.KX0HrYNeb(1472) + t.Detail);
                    // Only items that ran and did not pass count as failures, so skipped items
                    // never make the exit code 1.
                    if (!t.Passed && !t.Skipped) failed++;
                }
                Console.WriteLine(Bootstrap.KX0HrYNeb(53590));
                List<KeyValuePair<int, string>> candidates = TiaOpenness.ApiCandidates();
                if (candidates != null && candidates.Count != 0)
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        // Each Key prints as Key/100, followed by a separator and Key%100 only
                        // when that remainder is nonzero; for example, 1701 prints 17, the
                        // separator and 1, while 1700 prints just 17.
                        Console.WriteLine(Bootstrap.KX0HrYNeb(1472) + (i + 1) + Bootstrap.KX0HrYNeb(53672) + (candidates[i].Key / 100)
                            + (candidates[i].Key % 100 != 0 ? Bootstrap.KX0HrYNeb(2982) + (candidates[i].Key % 100) : "")
                            + (TiaOpenness.HasBaseAssembly(candidates[i].Value) ? Bootstrap.KX0HrYNeb(53726) : Bootstrap.KX0HrYNeb(53682))
                            + Bootstrap.KX0HrYNeb(3720) + candidates[i].Value);
                    }
                }
                else
                {
                    // A null or empty candidate list prints this line and does not change the exit
                    // code.
                    Console.WriteLine(Bootstrap.KX0HrYNeb(53648));
                }
                Console.WriteLine(Bootstrap.KX0HrYNeb(53744)
                    + r.Length + Bootstrap.KX0HrYNeb(53544)
                    + failed + Bootstrap.KX0HrYNeb(53560));
                Environment.ExitCode = failed == 0 ? 0 : 1;
                return;
            }
            if (args.Length >= 1 && args[0] == Bootstrap.KX0HrYNeb(53438))
            {
                SelfTestItem[] r = SclSelfTest.RunAll();
                int failed = 0;
                foreach (SelfTestItem t in r)
                {
                    Console.WriteLine((t.Skipped ? Bootstrap.KX0HrYNeb(53496) : t.Passed ? Bootstrap.KX0HrYNeb(53478) : Bootstrap.KX0HrYNeb(53460))
                        + t.Name + Bootstrap.KX0HrYNeb(1472) + t.Detail);
                    if (!t.Passed && !t.Skipped) failed++;
                }
                Console.WriteLine(Bootstrap.KX0HrYNeb(53514)
                    + r.Length + Bootstrap.KX0HrYNeb(53544)
                    + failed + Bootstrap.KX0HrYNeb(53560));
                Environment.ExitCode = failed == 0 ? 0 : 1;
                return;
            }
            // Two arguments are required because args[1] goes to WriteResult; with only one
            // argument, this branch is skipped and control falls through.
            if (args.Length >= 2 && args[0] == Bootstrap.KX0HrYNeb(53368))
            {
                bool ok = OpennessGroup.AddCurrentUser(out string info);
                OpennessGroup.WriteResult(args[1], ok, info);
                Environment.ExitCode = ok ? 0 : 1;
                return;
            }
            if (args.Length >= 2 && args[0] == Bootstrap.KX0HrYNeb(53408))
            {
                bool ok = S7DosService.ToggleElevated(out string info);
                S7DosService.WriteResult(args[1], ok, info);
                Environment.ExitCode = ok ? 0 : 1;
                return;
            }
            // Reached with no arguments or with an unrecognized first argument.
            Application.Run(new FrmMain());
        }

        /// <summary>异常信息压成一行(换行换成空格),用于状态栏和提示框。</summary>
        internal static string Oneline(string text)
        {
            return string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }
    }
}
