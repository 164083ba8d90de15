/*
 * Declares an internal two-value enum with members None and Indented.
 */
namespace zenrelin.S7Simulator
{
    internal enum Formatting
    {
        None,
        Indented
    }
}
