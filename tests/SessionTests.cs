/*
 * Covers the client session: the connection and initial sync at boot, delivery of queued requests
 * and when their log files disappear, reconnection after a server outage, profile sends driven by
 * high-score changes, and the DevLogin start mode. LogFiles counts request log files without the
 * persistentId file, and State aliases NetworkManager.NetworkState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using Xunit;
using State = NetworkManager.NetworkState;

public class SessionTests
{
    private static string[] LogFiles => Directory.GetFiles(Path.Combine(UnityEngine.Application.persistentDataPath, "network-transactions"))
        .Where(f => !f.EndsWith("persistentId")).ToArray();

    [Fact]
    public void BootConnectsSyncsAndDeliversAQueuedRequest()
    {
        using var game = new TestGame();
        var app = game.Boot();
        var states = new List<State>();
        app.Network.OnNetworkStateChanged += states.Add;
        game.Run(0.3f);
        // Only states raised after the subscription are recorded: exactly Connecting, then
        // Connected.
        Assert.Equal(new[] { State.Connecting, State.Connected }, states);
        Assert.True(app.Network.HaveDoneInitialSync);
        Assert.Equal(game.Account.Clide, app.Profile.ServerClide);

        var cmd = new UpdateLeagueRoomRpcCommand(GameConfigHandler.Instance.GetLeagueRoom(1));
        app.Network.EnqueueRequest(cmd);
        var notice = new StartEventMissionRpcCommand("event", "mission");
        app.Network.EnqueueRequest(notice);
        game.Run(0.2f);
        Assert.True(cmd.IsFinished());
        Assert.Equal("league-bronze", game.Account.LeagueRoom);
        Assert.Empty(app.Network.AwaitingResponses);
        // The league room update has finished, yet one log file remains: the mission notice, which
        // finishes only after ForceFlushAllPending.
        Assert.Single(LogFiles);

        app.Network.ForceFlushAllPending();
        game.Run(0.2f);
        Assert.True(notice.IsFinished());
        // Once both requests are finished, no log file is left.
        Assert.Empty(LogFiles);
    }

    [Fact]
    public void ReconnectsWhenTheServerIsBackAndKeepsTheProfileSendTime()
    {
        using var game = new TestGame();
        var app = game.Boot();
        // A zero minimum wait keeps connection attempts from being held back by that setting.
        app.Network.MininumConnectionAttemptWait = TimeSpan.Zero;
        game.Run(0.2f);
        game.Server.IsUp = false;
        game.Run(0.2f);
        Assert.Equal(State.Disconnected, app.Network.State);

        app.ProfileUtil.SaveAndSend(new CompleteEventMissionRpcCommand("event", "mission"));
        app.IsGameActive = true;
        game.Run(0.2f);
        game.Server.IsUp = true;
        game.Run(0.2f);
        // Frames alone do not reconnect here even though the server is up; the explicit
        // TryConnectNow below does.
        Assert.Equal(State.Disconnected, app.Network.State);
        var wait = app.Network.TryConnectNow(1f);
        game.Run(0.4f);
        Assert.Equal(State.Connected, app.Network.State);
        // keepWaiting turns false once connected within its 1 s limit.
        Assert.False(wait.keepWaiting);
        Assert.Equal(new[] { "CompleteEventMission event/mission" }, game.Account.Missions);
        Assert.NotNull(game.Account.Profile);
        // The profile was sent during the reconnect, within the last five seconds.
        Assert.InRange(DateTime.UtcNow - app.Network.LastProfileSendTime, TimeSpan.Zero, TimeSpan.FromSeconds(5));

        app.Restart();
        // LastProfileSendTime keeps its value across a restart.
        Assert.InRange(DateTime.UtcNow - app.Network.LastProfileSendTime, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        app.Network.MarkProfileForInstantSend();
        // Marking for instant send resets the time to DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, app.Network.LastProfileSendTime);
    }

    [Fact]
    public void ANewHighScoreReachesTheServerAndOnlyOneSendWaits()
    {
        using var game = new TestGame();
        var app = game.Boot();
        game.Run(0.3f);
        app.Profile.Stats.Set(StatType.HighScore, 4200);
        game.Run(0.2f);
        var saved = raksha.ProtoInput.FromBytes<UserProfileTO>(game.Account.Profile);
        Assert.Equal(4200, saved.Stats.Single(s => s.Stat == StatType.HighScore).Amount);

        var sent = app.Network.LastProfileSendTime;
        game.Run(5f);
        // Five more seconds without a profile change bring no new send.
        Assert.Equal(sent, app.Network.LastProfileSendTime);

        // While the server is down, one send waits and no second joins it.
        game.Server.IsUp = false;
        app.Profile.Stats.Set(StatType.HighScore, 5000);
        game.Run(1f);
        Assert.Single(LogFiles);
    }

    [Fact]
    public void DevLoginStartsANewPlayerAndTakesTheServerProfileWhenThereIsOne()
    {
        using var game = new TestGame();
        // Boot reads this variable; the TestGame constructor clears it again for the next test.
        Environment.SetEnvironmentVariable("PANGOLIN_START_MODE", "DevLogin");
        var app = game.Boot();
        game.Run(0.2f);
        Assert.Equal(State.Connected, app.Network.State);
        // DevLogin writes a new local profile named "Player".
        Assert.True(File.Exists(PlayerProfileUtil.ProfilePath));
        Assert.Equal("Player", app.Profile.Name);

        game.Account.Profile = raksha.ProtoOutput.ToBytes(new UserProfileTO { Name = "Dev" });
        app.Restart();
        game.Run(0.2f);
        // After the restart, the server's stored profile replaces the local one.
        Assert.Equal("Dev", app.Profile.Name);
    }
}
