/*
 * Drives the client against the fake server and checks how it reacts to what the server holds. The
 * cases are a stored profile with a higher high score offering recovery, a server clide that
 * differs from the local one asking for a new game, recovery by code failing and then succeeding,
 * a league room fetch with promotion after a boss kill, and reward claims before and after
 * teardown. Each test runs frames with game.Run so coroutines advance, then finds dialogs and
 * buttons among the live UI objects.
 */
using System.Collections;
using System.Linq;
using com.torvinex.pangolin.events;
using com.torvinex.pangolin.model;
using UnityEngine;
using Xunit;

public class ServerAnswerTests
{
    /// <summary>
    /// Serializes a user profile with a name and a single HighScore stat, in the form the fake
    /// server stores per account.
    /// </summary>
    private static byte[] Profile(string name, long highScore = 0) => raksha.ProtoOutput.ToBytes(new UserProfileTO
    {
        Name = name,
        Stats = new[] { new StatEntryTO { Stat = StatType.HighScore, Amount = highScore } }
    });

    /// <summary>
    /// Null when no BasicDialog is open; SingleOrDefault throws if more than one is.
    /// </summary>
    private static string DialogText => Object.FindObjectsOfType<BasicDialog>().Select(d => d.Body.text).SingleOrDefault();

    [Fact]
    public void AHigherServerHighScoreIsOfferedAndRecovered()
    {
        using var game = new TestGame();
        var app = game.Boot();
        // Runs frames after boot before game.Account is used, so the server account it resolves by
        // clide is in place.
        game.Run(0.2f);
        game.Account.Profile = Profile("Old", 12500);
        app.Restart();
        game.Run(0.2f);
        // The server score is printed with a group separator; the device shows 0 because its
        // profile is fresh.
        Assert.Contains("greater high-score (12,500) than on this device (0)", DialogText);

        TestGame.Tap("Recover");
        game.Run(0.2f);
        Assert.Equal("Old", app.Profile.Name);
        Assert.Equal(12500, app.Profile.Stats.Get(StatType.HighScore));
        Assert.Null(DialogText);
    }

    [Fact]
    public void ANewClideFromTheSameHostAsksForANewGame()
    {
        using var game = new TestGame();
        var app = game.Boot();
        game.Run(0.2f);
        var oldLocalClide = app.Profile.LocalClide;
        app.Profile.ServerClide = "clide-elsewhere";
        app.Profile.MarkDirty();
        app.Restart();
        game.Run(0.2f);
        // A ServerClide that differs from the connected account's clide leaves the initial sync
        // undone until the player answers.
        Assert.False(app.Network.HaveDoneInitialSync);
        Assert.StartsWith("You've moved this account", Object.FindObjectsOfType<ConfirmDialog>().Single().Body.text);

        TestGame.Tap("New Game");
        game.Run(0.2f);
        Assert.NotEqual(oldLocalClide, app.Profile.LocalClide);
        // New Game creates a second server account, and the profile's ServerClide follows it.
        Assert.Equal(2, game.Server.Accounts.Count);
        Assert.Equal(game.Account.Clide, app.Profile.ServerClide);
    }

    [Fact]
    public void RecoveryByCodeRetriesAfterAFailedConnection()
    {
        using var game = new TestGame();
        var app = game.Boot();
        game.Server.IsUp = false;
        var answers = new System.Collections.Generic.List<string>();
        app.Network.OnRecoverLogin += answers.Add;
        app.StartCoroutine(app.Network.RecoverAccount("CODE"));
        game.Run(3.5f);
        Assert.Equal("Cannot connect to server.", DialogText);
        // With the server down, 3.5 s of frames ends in the connection dialog and a single null
        // answer.
        Assert.Equal(new string[] { null }, answers);

        game.Server.IsUp = true;
        game.Server.Accounts["other-device"] = new PangolinServer.Account { Clide = "clide-other", Profile = Profile("Recovered") };
        game.Server.RecoveryCodes["CODE"] = "other-device";
        app.StartCoroutine(app.Network.RecoverAccount("WRONG"));
        game.Run(0.2f);
        app.StartCoroutine(app.Network.RecoverAccount("CODE"));
        // The third answer is already recorded before any further frame runs; the unknown code
        // "WRONG" answers null.
        Assert.Equal(new[] { null, null, "other-device" }, answers);
        game.Run(0.3f);
        Assert.Equal("Recovered", app.Profile.Name);
        // The client now authenticates with the recovered account's clide, so game.Account
        // resolves to it.
        Assert.Equal("clide-other", game.Account.Clide);
    }

    [Fact]
    public void LeagueRoomIsAskedForAndABossKillAsksForPromotion()
    {
        using var game = new TestGame();
        var app = game.Boot();
        game.Run(0.2f);
        game.Server.LeagueRooms["league-bronze"] = raksha.ProtoOutput.ToBytes(new LeagueRoomTO
        {
            Entries = new[] { new LeagueEntryTO { PlayerInfo = new PlayerInfoTO { Name = "Rival" }, Score = 10 } }
        });
        app.Network.CheckRequestLeagueRoom();
        game.Run(0.2f);
        // Stored under "league-bronze", the room reaches LeagueRoom after frames run.
        Assert.Equal("Rival", app.Network.LeagueRoom.Entries.Single().PlayerInfo.Name);

        app.Profile.LeagueBossKilled = true;
        app.Profile.MarkDirty();
        app.Restart();
        game.Run(0.5f);
        // The boss kill flag, saved and reloaded across the restart, moves the server account on
        // to league-silver.
        Assert.Equal("league-silver", game.Account.LeagueRoom);
    }

    [Fact]
    public void ARewardClaimIsQueuedUntilTeardown()
    {
        using var game = new TestGame();
        var app = game.Boot();
        game.Run(0.2f);
        app.ProfileUtil.CurrentProfileBus.Fire(new ServerRewardClaimStartEvent { Rewards = new[] { "chest-1" }, UserInitiated = true });
        game.Run(0.2f);
        Assert.Equal(new[] { "chest-1" }, game.Account.ConsumedRewards);

        app.Network.Teardown(app.ProfileUtil);
        app.ProfileUtil.CurrentProfileBus.Fire(new ServerRewardClaimStartEvent { Rewards = new[] { "chest-2" } });
        // After Teardown, a reward claim fired on the profile bus enqueues no request.
        Assert.Empty(app.Network.NetworkRequests);
    }
}
