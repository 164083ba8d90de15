/*
 * Holds one SCL code-completion entry: the text shown, the text inserted, a detail line, its kind
 * and its match strings.
 */
using System.Windows.Forms;
using zenrelin.S7Simulator;

namespace zenrelin.S7Simulator
{
    internal sealed class SclCompletionItem
    {
        public string Display;
        public string Insert;
        public string Detail;
        public SclCompletionKind Kind;
        public string[] Match;
        public int CaretOffset;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string ToString() { return Display; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SclCompletionItem() { }
    }
}
