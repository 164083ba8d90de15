/*
 * One ladder cell: a contact kind that is normally open unless set, and a reference text that
 * starts empty rather than null.
 */
using System.Runtime.CompilerServices;

namespace zenrelin.S7Simulator
{
    /// <summary>梯形图单元格（横向分支触点，或纵向公共分支 <see cref="LadderRung.Common"/>）。</summary>
    internal sealed class LadderCell
    {
        public LadderContactKind Kind = LadderContactKind.NormallyOpen;

        /// <summary>绝对 S7 地址、或 I/O/M 变量。</summary>
        public string Ref = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderCell()
        {
        }
    }
}
