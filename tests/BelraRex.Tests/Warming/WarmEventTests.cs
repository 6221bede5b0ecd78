/*
 * Feeds WarmEvent.Parse one well-formed progress line and three lines it must reject: plain text,
 * cut-off JSON, and a JSON object without an event field.
 */
using BelraRex.Core.Warming;

namespace BelraRex.Tests.Warming;

public sealed class WarmEventTests
{
    [Fact]
    public void ReadsTheChildsProgressLineAndRefusesOtherOutput()
    {
        var e = WarmEvent.Parse("""{"event":"progress","done":3,"total":10,"failed":1,"rate":2.5,"seconds":1.2,"stopped":false,"message":null,"crashed":[]}""");
        Assert.NotNull(e);
        Assert.Equal(("progress", 3L, 10L, 1L), (e.Event, e.Done, e.Total, e.Failed));
        // An empty crashed array comes back as null, not as an empty list.
        Assert.Null(e.Crashed);
        Assert.Null(WarmEvent.Parse("compiling pipeline 3"));
        Assert.Null(WarmEvent.Parse("{\"done\":1"));
        Assert.Null(WarmEvent.Parse("{\"done\":1}"));
    }
}
