/*
 * Checks IsFinished, which is callable even on a null command: null, no status yet and IN_PROGRESS
 * count as unfinished, while success and error both count as finished.
 */
using com.torvinex.pangolin.commands;
using com.torvinex.rpc;
using Xunit;

public class NetworkUtilTests
{
    [Fact]
    public void IsFinishedOnlyOnceTheServerHasAnswered()
    {
        var cmd = new CompleteRestoreAuditCommand();
        Assert.False(cmd.IsFinished());
        Assert.False(((INetworkCommand)null).IsFinished());
        cmd.CallStatus = new NetworkCallStatus { Status = NetworkCallStatus.IN_PROGRESS };
        Assert.False(cmd.IsFinished());
        cmd.CallStatus.Status = NetworkCallStatus.STATUS_SUCCESS;
        Assert.True(cmd.IsFinished());
        cmd.CallStatus.Status = NetworkCallStatus.STATUS_ERROR;
        Assert.True(cmd.IsFinished());
    }
}
