/*
 * Declares the entry point that takes a ladder program and its external variables and gives a
 * logic compile result. compact defaults to true.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace zenrelin.S7Simulator
{
    /// <summary>将梯形图网络编译为可运行的逻辑。</summary>
    internal static class LadderCompiler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(LadderProgram source, List<LogicVar> externalVars, bool compact = true)
        {
            return null;
        }
    }
}
