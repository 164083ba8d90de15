using System.Collections.Generic;
using Xunit;

namespace zenrelin.S7Simulator.Tests
{
    public class CompilerTests
    {
        [Fact]
        public void RungEditsKeepTheMainOutputAndTheOtherContacts()
        {
            var rung = LsBlock.Make("OB1", "OB").Clone().Rungs[0];
            rung.Out.A = "Q0.0";
            rung.AddStage(LsStage.Parallel(LsItem.No("I0.0"), LsItem.No("I0.1")));
            rung.InsertAt(rung.OutputCount, LsOutput.Make("coil", "Q0.1", 0));
            Assert.Equal(new[] { "Q0.0", "Q0.1" }, rung.Outputs().ConvertAll(o => o.A));
            Assert.True(rung.RemoveNode(1));
            Assert.Equal("I0.0", Assert.Single(Assert.Single(rung.Stages).Items).A);
        }
    }
}
