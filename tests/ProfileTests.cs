/*
 * Each test boots a fresh TestGame, drives the profile through its public calls and, where
 * persistence matters, restarts the app to see what the save brings back. Together they pin down
 * how stats split into global, day, session and event scopes, how conditions and tags read those
 * stats, and how skin unlocks relate to liveries and to the saved profile.
 */
using System;
using CommonTypes;
using com.torvinex.pangolin;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using Xunit;
using UnlockResult = com.torvinex.pangolin.PlayerSkins.UnlockSkinResult;

public class ProfileTests
{
    /// <summary>
    /// Current time in Unix seconds, the unit used below for save and event times.
    /// </summary>
    private static long Now => DateUtils.DateTimeToUnixSecs(DateTime.UtcNow);

    [Fact]
    public void SpendIsCountedInEveryScopeAndARestartKeepsGlobalAndDay()
    {
        using var game = new TestGame();
        var app = game.Boot();
        app.Profile.ApplyResource(ResourceType.PremiumCurrency, -50);
        foreach (var scope in new[] { StatScopeType.Global, StatScopeType.Day, StatScopeType.Session })
        {
            Assert.Equal(50, app.Profile.Stats.Get(StatType.PremiumCurrencySpent, scope));
        }
        Assert.Equal(50, app.Profile.Stats.Get(StatType.PremiumCurrencyAmount));

        // The restart reloads a profile saved the same day, so global and day totals of 50 survive
        // while the session scope starts again at 0.
        app.Restart();
        var stats = app.Profile.Stats;
        Assert.Equal(50, stats.Get(StatType.PremiumCurrencySpent, StatScopeType.Global));
        Assert.Equal(50, stats.Get(StatType.PremiumCurrencySpent, StatScopeType.Day));
        Assert.Equal(0, stats.Get(StatType.PremiumCurrencySpent, StatScopeType.Session));
    }

    [Fact]
    public void DayStatsOfAProfileSavedOnAnEarlierDayAreNotLoaded()
    {
        using var game = new TestGame();
        var app = game.Boot();
        app.Profile.Stats.Add(StatType.HighScore, 7);
        var to = app.Profile.ToTO();
        // Backdating the save by two days (2 × 86400 seconds) makes its day scope stale: the
        // global high score of 7 is kept, while the day one is expected to be 0.
        to.LastSaveSecs = Now - 2 * 86400;
        app.ProfileUtil.LoadFromNetwork(to);
        Assert.Equal(7, app.Profile.Stats.Get(StatType.HighScore));
        Assert.Equal(0, app.Profile.Stats.Get(StatType.HighScore, StatScopeType.Day));
    }

    [Fact]
    public void EventTimesDriveTheFlagsAndEachStartOpensAFreshEventScope()
    {
        using var game = new TestGame();
        var app = game.Boot();
        var profile = app.Profile;
        // Shown 10 s ago, started 5 s ago, ending in 1000 s and hidden in 2000 s, so the entry is
        // inside its running window when CheckCounters runs.
        var first = new EventEntryTO { ShowSecs = Now - 10, StartSecs = Now - 5, EndSecs = Now + 1000, HideSecs = Now + 2000 };
        profile.Events.Entries.Add(first);
        profile.CheckCounters("test");
        Assert.Equal(1, profile.Stats.Get(StatType.EventsActive));
        profile.Stats.Add(StatType.HighScore, 10);
        Assert.Equal(10, profile.Stats.Get(StatType.HighScore, StatScopeType.Event));

        // After the restart the entry is read back from the reloaded profile, and spending 10 soft
        // currency is expected to reach the event scope.
        app.Restart();
        game.Run(0.05f);
        profile = app.Profile;
        first = profile.Events.Entries[0];
        profile.ApplyResource(ResourceType.SoftCurrency1, -10);
        Assert.Equal(10, profile.Stats.Get(StatType.SoftCurrency1Spent, StatScopeType.Event));

        // A second event starting 1 s ago is expected to open a fresh event scope, dropping the
        // high score of 10 counted under the first.
        profile.Events.Entries.Add(new EventEntryTO { StartSecs = Now - 1, EndSecs = Now + 1000, HideSecs = Now + 2000 });
        profile.CheckCounters("test");
        Assert.Equal(0, profile.Stats.Get(StatType.HighScore, StatScopeType.Event));

        // Moving the first event's end into the past is expected to give one ending event and none
        // active, and later stats no longer reach the event scope.
        first.EndSecs = Now - 1;
        profile.CheckCounters("test");
        Assert.Equal(1, profile.Stats.Get(StatType.EventsEnding));
        Assert.Equal(0, profile.Stats.Get(StatType.EventsActive));
        profile.Stats.Add(StatType.HighScore, 5);
        Assert.Equal(0, profile.Stats.Get(StatType.HighScore, StatScopeType.Event));
    }

    [Fact]
    public void ConditionsAndTags()
    {
        using var game = new TestGame();
        var stats = game.Boot().Profile.Stats;
        stats.Add(StatType.HighScore, 10);
        var above5 = new StatCondition { Stat = StatType.HighScore, Test = EqualityType.GreaterThan, Amount = 5 };
        var below5 = new StatCondition { Stat = StatType.HighScore, Test = EqualityType.LessThan, Amount = 5 };
        // An empty list passes under the default test but fails under Or; with 10 > 5 true and 10
        // < 5 false, only Or passes.
        Assert.True(stats.CheckConditions(new StatCondition[0]));
        Assert.False(stats.CheckConditions(new StatCondition[0], PlayerStats.TestTypes.Or));
        Assert.False(stats.CheckConditions(new[] { above5, below5 }));
        Assert.True(stats.CheckConditions(new[] { above5, below5 }, PlayerStats.TestTypes.Or));

        // AddTag on NotInit is expected to leave it inactive, while SetTag(Boss, true) turns Boss
        // on.
        stats.AddTag(MissionTagType.NotInit);
        stats.SetTag(MissionTagType.Boss, true);
        Assert.False(stats.IsTagActive(MissionTagType.NotInit));
        Assert.True(stats.IsTagActive(MissionTagType.Boss));
    }

    [Fact]
    public void SkinsUnlockAndTheSaveKeepsOnlyOwnedOnes()
    {
        using var game = new TestGame();
        var app = game.Boot();
        var config = GameConfigHandler.Instance.Data;
        var skins = app.Profile.Skins;
        var flame = config.GetSkinConfigById("skin-flame");

        // Validate reports Success without unlocking; a second real unlock reports already
        // unlocked, and a null skin reports invalid.
        Assert.Equal(UnlockResult.Success, skins.UnlockSkin(flame, true, OpTypes.Validate));
        Assert.False(skins.IsSkinUnlocked(flame));
        Assert.Equal(UnlockResult.Success, skins.UnlockSkin(flame, true));
        Assert.Equal(UnlockResult.Error_SkinAlreadyUnlocked, skins.UnlockSkin(flame, true));
        Assert.Equal(UnlockResult.Error_InvalidSkin, skins.UnlockSkin(null, true));
        // Flame stays unseen until SetSeenSkins and brings Body, Stripes and Wheels, with flame
        // the first Wheels skin and Decals still locked.
        Assert.Contains(flame, skins.UnseenSkins);
        Assert.Equal(new[] { LiverySlot.Body, LiverySlot.Stripes, LiverySlot.Wheels }, skins.GetUnlockedLiveries());
        Assert.Same(flame, skins.GetFirstSkinForSlot(LiverySlot.Wheels));
        Assert.False(skins.IsLiveryUnlocked(LiverySlot.Decals));
        skins.SetSeenSkins();
        Assert.Empty(skins.UnseenSkins);

        // The car's skin is expected to unlock without joining the unseen list.
        app.Profile.Garage.UnlockVehicle(config.GetPlayerVehicleDatabaseById("car-racer"));
        Assert.True(skins.IsSkinUnlocked(config.GetSkinConfigById("skin-racer")));
        Assert.Empty(skins.UnseenSkins);

        app.Restart();
        // 15 is binary 1111, so four livery bits are set after the restart, and the saved list
        // keeps skin-flame but not skin-racer, which came with the car.
        Assert.Equal(15, app.Profile.Skins.GetUnlockedLiveriesMask());
        Assert.Equal(new[] { "skin-flame" }, app.Profile.ToTO().UnlockedSkins);
    }
}
