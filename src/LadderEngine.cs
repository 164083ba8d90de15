/*
 * Holds the ladder data model. A program is an ordered list of rungs. Each rung has a grid of
 * contact cells, a set of common branch cells joined by OR, and one coil with its reference text
 * and kind. Cells are stored flat, row after row, so Rows and Cols have to agree with the array's
 * length. New rungs and programs start with default coil and contact values and an empty rung
 * list.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace zenrelin.S7Simulator
{
    /// <summary>梯形图网络：左→右为信号流；可挂多组公共分支（OR）。</summary>
    internal sealed class LadderRung
    {
        /// <summary>
        /// Grid height. Together with Cols it sets the size Cells must have, which is Rows * Cols.
        /// </summary>
        public int Rows;

        /// <summary>
        /// Grid width. It is also the stride between rows in Cells.
        /// </summary>
        public int Cols;

        /// <summary>
        /// For example, with Cols = 4 the cell at row 2, column 1 is at index 2 * 4 + 1 = 9.
        /// </summary>
        public LadderCell[] Cells;          // 横向单元 [row*Cols + col]

        /// <summary>公共分支：OR 并联。</summary>
        public LadderCell[] Common;

        public int[] RowFrom;

        public int[] RowDir;

        /// <summary>
        /// The coil's target text. Like a cell's Ref, it starts empty rather than null.
        /// </summary>
        public string CoilRef = "";

        /// <summary>
        /// A new rung ends in a plain coil unless another kind is set.
        /// </summary>
        public LadderCoilKind CoilKind = LadderCoilKind.Coil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderRung()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderCell At(int row, int col)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Normalize()
        {
        }

        public int TotalCols
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int UsedCols()
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderCell AtCommon(int idx)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InsertCommon(int at)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeleteCommon(int at)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsCommonEmpty(int at)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InsertColumn(int atCol)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeleteColumn(int atCol)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool InsertRow(int atRow)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeleteRow(int atRow)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsColumnEmpty(int col)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsRowEmpty(int row)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Compact()
        {
            return true;
        }
    }

    /// <summary>可保存/载入的梯形图网络集合。</summary>
    internal sealed class LadderProgram
    {
        /// <summary>
        /// It starts as an empty list, so a newly built program has no rungs but a non-null Rungs.
        /// </summary>
        public List<LadderRung> Rungs = new List<LadderRung>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Normalize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Compact()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ToJson()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LadderProgram FromJson(string json)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LadderProgram CreateSample()
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderProgram()
        {
        }
    }
}
