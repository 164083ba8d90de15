/*
 * Runs one update check and turns any exception it throws into a one-line error text, so the
 * About dialog gets either a result to show or an error for a warning box.
 */
using System;

namespace zenrelin.S7Simulator
{
    internal static class UpdateChecker
    {
        internal sealed class UpdateCheckResult
        {
            public readonly string LatestVersion;
            public readonly string Message;   // null: 不弹提示框
            public UpdateCheckResult(string latestVersion, string message) { LatestVersion = latestVersion; Message = message; }
        }

        internal sealed class Outcome
        {
            public readonly UpdateCheckResult Value;
            public readonly string Error;
            public bool IsSuccess { get { return Error == null; } }
            public Outcome(UpdateCheckResult value, string error) { Value = value; Error = error; }
        }

        public static Outcome Run(Func<UpdateCheckResult> check)
        {
            try { return new Outcome(check(), null); }
            catch (Exception ex) { return new Outcome(null, Program.Oneline(ex.Message)); }
        }
    }
}
