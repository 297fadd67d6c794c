/*
 * Drives the rate-game flow with taps, key presses and simulated time on a TestGame whose saved
 * profile belongs to a player named Ana. The Yes path is expected to pay 25 premium currency once,
 * save it, open the store page and close the dialog on its own. The No path builds a feedback mail
 * from the profile. Other checks cover closing without a reward, how SendMail drops empty parts,
 * and RewardEffects waiting for its confirm button before the currency lands.
 */
using System.Collections;
using System.IO;
using System.Linq;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;
using com.torvinex.pangolin.model;
using com.torvinex.unityui;
using UnityEditor;
using UnityEngine;
using Xunit;

public class RateGameTests
{
    private static App BootAsAna(TestGame game)
    {
        // Saving this profile before Boot makes the game start as Ana with local clide local-ana
        // and league tier 2, values the greeting and the feedback mail later show.
        PlayerProfileUtil.SaveProfile(new UserProfileTO { Name = "Ana", LocalClide = "local-ana", LeagueTier = 2 });
        return game.Boot();
    }

    /// <summary>
    /// Null when no dialog exists; SingleOrDefault throws when two are open, so a doubled dialog
    /// fails the test.
    /// </summary>
    private static RateGameDialog Dialog => Object.FindObjectsOfType<RateGameDialog>().SingleOrDefault();

    [Fact]
    public void YesTwiceRewardsOnceAndOpensTheStorePage()
    {
        using var game = new TestGame();
        var app = BootAsAna(game);
        Assert.StartsWith("Hey Ana,", Object.FindObjectsOfType<RateGameTutorialPhase>().Single().Bubble.text);
        var landed = 0;
        app.ProfileUtil.CurrentProfileBus.AddListener<UpdateUICurrencyEvent>(e => landed += e.delta);

        TestGame.Tap("Yes");
        Assert.StartsWith("Great!", Dialog.BubbleText.text);
        // Repeated Yes taps must not pay again: the currency stays at 25, and the file read from
        // disk agrees, so the reward was saved at once.
        TestGame.Tap("Yes");
        TestGame.Tap("Yes");
        Assert.Equal(25, app.Profile.Resources.Get(ResourceType.PremiumCurrency));
        var saved = raksha.ProtoInput.FromBytes<UserProfileTO>(File.ReadAllBytes(PlayerProfileUtil.ProfilePath));
        Assert.Equal(25, saved.Resources.Single(r => r.type == ResourceType.PremiumCurrency).amount);
        Assert.Contains("OpenURL: market://details?id=com.torvinex.pangolin", game.Output.ToString());

        // Open 0.9 s later and gone 0.4 s after that, so the dialog closes between 0.9 and 1.3 s,
        // by which time the currency events total 25 and the gem sound has played.
        game.Run(0.9f);
        Assert.True(Dialog);
        game.Run(0.4f);
        Assert.False(Dialog);
        Assert.Equal(25, landed);
        Assert.Contains("Sound: Sounds/gems-collect", game.Output.ToString());

        app.Restart();
        // After rating, a restart does not bring the tutorial phase back.
        Assert.Empty(Object.FindObjectsOfType<RateGameTutorialPhase>());
    }

    [Fact]
    public void NoLeadsToAFeedbackMailFromTheProfile()
    {
        using var game = new TestGame();
        var app = BootAsAna(game);
        // No and then Yes opens a percent-encoded mail: %20 is a space, %3A a colon, %2C a comma
        // and %0A a line break.
        TestGame.Tap("No");
        Assert.StartsWith("Sad to hear that", Dialog.BubbleText.text);
        TestGame.Tap("Yes");

        var output = game.Output.ToString();
        Assert.Contains("OpenURL: mailto:feedback@torvinex.com?subject=Feedback%20Report%3A%20local-ana&body=Hi!", output);
        Assert.Contains("Sincerely%2C%20%0AAna.", output);
        Assert.Contains("Clide%3A%20local-ana%0ADevice%3A%20", output);
        Assert.Contains("Language%3A%20en%0ALeague%3A%202", output);
        // The feedback path pays the same 25 premium currency as rating.
        Assert.Equal(25, app.Profile.Resources.Get(ResourceType.PremiumCurrency));
    }

    [Fact]
    public void TheDialogsNoAndEscCloseItWithoutAReward()
    {
        using var game = new TestGame();
        var app = BootAsAna(game);
        // The dialog's own No closes it unpaid, and a dialog added directly closes on Escape
        // within 0.1 s, again with 0 premium currency.
        TestGame.Tap("Yes");
        TestGame.Tap("No");
        Assert.False(Dialog);
        var dialog = app.RootUI.AddDialogPrefab(Resources.Load<RateGameDialog>("UIPrefabs/RateGameDialog"));
        Input.PressKey(KeyCode.Escape);
        game.Run(0.1f);
        Assert.False(dialog);
        Assert.Equal(0, app.Profile.Resources.Get(ResourceType.PremiumCurrency));
    }

    [Fact]
    public void SendMailDropsEmptyParts()
    {
        using var game = new TestGame();
        GameConfigHandler.Instance.LoadShipped();
        // An empty subject with a null body yields a bare mailto ending in the question mark; a
        // subject with a space becomes %20, and the empty body is dropped.
        RateGameDialog.SendMail("", null);
        RateGameDialog.SendMail("a b", "");
        Assert.Contains("OpenURL: mailto:feedback@torvinex.com?\n", game.Output.ToString().Replace("\r", ""));
        Assert.Contains("OpenURL: mailto:feedback@torvinex.com?subject=a%20b\n", game.Output.ToString().Replace("\r", ""));
    }

    [Fact]
    public void AddRewardWaitsForConfirmThenFliesTheCurrencyWithTheBonus()
    {
        using var game = new TestGame();
        var app = game.Boot();
        app.Profile.Buffs.AddBuff(GameConfigHandler.Instance.Data.GetBuffById("gem-bonus"));
        var root = new GameObject("Effects");
        // Kept inactive while components and private fields are set through Inspector, so
        // RewardEffects only wakes, on SetActive(true), with everything wired.
        root.SetActive(false);
        var effects = root.AddComponent<RewardEffects>();
        var proxy = root.AddComponent<RewardProxy>();
        proxy.Inner = new GameObject("Visual");
        var confirm = new GameObject("Confirm").AddComponent<ButtonSymbol>();
        Inspector.Set(effects, "rewardProxy", proxy);
        Inspector.Set(effects, "confirmButton", confirm);
        Inspector.Set(effects, "RewardSettings", new[]
        {
            new RewardEffects.RewardSetting
            {
                Type = ResourceType.PremiumCurrency, Origin = root.transform, Target = confirm.transform,
                VFXTrailPrefab = new GameObject("Trail"), VFXExplodePrefab = new GameObject("Burst")
            }
        });
        root.SetActive(true);
        UpdateUICurrencyEvent landed = null;
        app.Profile.EventBus.AddListener<UpdateUICurrencyEvent>(e => landed = e);
        var done = false;
        IEnumerator Give()
        {
            yield return effects.AddReward(new CurrencyReward { Currency = new Resource { type = ResourceType.PremiumCurrency, amount = 10 } }, 2, true);
            done = true;
        }
        app.StartCoroutine(Give());

        // Four seconds with no confirm tap land nothing; after the click and one more second, with
        // the gem-bonus buff active, the test expects a delta of 11 and a bonus delta of 5 from
        // the 10 granted, and done shows the coroutine has finished.
        game.Run(4f);
        Assert.Null(landed);
        confirm.Click();
        game.Run(1f);
        Assert.Equal(11, landed.delta);
        Assert.Equal(5, landed.bonusDelta);
        Assert.True(done);
    }
}
