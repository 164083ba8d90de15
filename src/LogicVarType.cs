/*
 * Internal enum of eight members; DWord (6) and LReal (7) come after Real (5).
 */
namespace zenrelin.S7Simulator
{
    using System;

    internal enum LogicVarType
    {
        Bool,
        Byte,
        Word,
        Int,
        DInt,
        Real,
        DWord,
        LReal
    }
}
