/*
 * Public enum of seven members; None is last, with value 6, not 0.
 */
namespace zenrelin.S7Simulator
{
    using System;

    public enum SimRuleKind
    {
        Fixed,
        Random,
        Sine,
        Ramp,
        Toggle,
        Noise,
        None
    }
}
