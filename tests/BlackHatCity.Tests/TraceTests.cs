/*
 * Checks that an ActiveTrace at speed 1.0 on a two-node chain busts on its second Advance, but
 * turns cold and does not bust when the last node was wiped.
 */
using BlackHatCity.Core;

namespace BlackHatCity.Tests;

public class TraceTests
{
    [Fact]
    public void TraceBustsAtChainEndButGoesColdOnWipedNode()
    {
        var trace = new ActiveTrace { Speed = 1.0 };
        trace.Chain.AddRange(["a", "b"]);
        Assert.False(trace.Advance(connected: false));
        Assert.True(trace.Advance(connected: false));
        Assert.True(trace.Busted);

        var cold = new ActiveTrace { Speed = 1.0 };
        cold.Chain.AddRange(["a", "b"]);
        cold.Wiped.Add("b");
        cold.Advance(connected: false);
        Assert.False(cold.Advance(connected: false));
        Assert.True(cold.Cold);
        Assert.False(cold.Busted);
    }
}
