/*
 * Public enum of thirteen members, Bool through WString, with implicit values 0 to 12.
 */
namespace zenrelin.S7Simulator
{
    using System;

    public enum S7DataType
    {
        Bool,
        Byte,
        SByte,
        Word,
        Int,
        DWord,
        DInt,
        Real,
        LReal,
        Char,
        String,
        Hex,
        WString
    }
}
