/*
 * Internal enum of seven members, Variable through Snippet, numbered 0 to 6.
 */
namespace zenrelin.S7Simulator
{
    using System;

    internal enum SclCompletionKind
    {
        Variable,
        Address,
        Local,
        Function,
        Keyword,
        Type,
        Snippet
    }
}
