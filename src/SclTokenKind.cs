/*
 * Internal enum of seven members; End is 0, so it is the default.
 */
namespace zenrelin.S7Simulator
{
    using System;

    internal enum SclTokenKind
    {
        End,
        Ident,
        Address,
        Number,
        String,
        Keyword,
        Symbol
    }
}
