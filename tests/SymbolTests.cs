/*
 * Builds ResourceSymbol and ResourceBoostSymbol components by hand and checks what their labels,
 * fill amount and icon show. Each object is created inactive, its serialized fields are filled
 * through Inspector.Set, and only then is it activated, so the component starts with its wiring in
 * place. The tests cover counting up on gains, instant updates on losses and profile reloads, the
 * bonus multiplier label, capacity display, and percent versus tag text on boosts.
 */
using System;
using com.torvinex.pangolin.config;
using com.torvinex.unityui;
using UnityEditor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SymbolTests
{
    /// <summary>
    /// Holds the bonus label of the most recent Counter call, so it must be read right after that
    /// call.
    /// </summary>
    private static Text bonusLabel;

    private static ResourceSymbol Counter(ResourceType type, bool showCap = false)
    {
        var go = new GameObject("Counter");
        // Kept inactive so the fields below are set before the component's startup runs on
        // activation.
        go.SetActive(false);
        var symbol = go.AddComponent<ResourceSymbol>();
        symbol.AutoTrackResource = type;
        symbol.BonusResource = type;
        symbol.TallyDuration = 1f;
        // A 1 s tally after a 0.2 s delay: 0.6 s after a gain of 50 the count is part way, so it
        // shows 101 to 149.
        symbol.TallyDelay = 0.2f;
        Inspector.Set(symbol, "AmountLabel", go.AddComponent<Text>());
        Inspector.Set(symbol, "resourceProgress", go.AddComponent<Image>());
        Inspector.Set(symbol, "showAvailableCapacity", showCap);
        var bonus = new GameObject("Bonus").AddComponent<UIAnimSequence>();
        Inspector.Set(symbol, "bonusActivated", bonus);
        bonusLabel = bonus.gameObject.AddComponent<Text>();
        Inspector.Set(symbol, "bonusAmounts", new[] { bonusLabel });
        go.SetActive(true);
        return symbol;
    }

    [Fact]
    public void CounterShowsTheAmountCountsUpIncreasesAndSetsDecreases()
    {
        using var game = new TestGame();
        var app = game.Boot();
        var label = Counter(ResourceType.PremiumCurrency).GetComponent<Text>();
        Assert.Equal("100", label.text);

        app.Profile.ApplyResource(ResourceType.PremiumCurrency, 50);
        game.Run(0.6f);
        Assert.InRange(int.Parse(label.text), 101, 149);
        game.Run(1f);
        Assert.Equal("150", label.text);

        app.Profile.ApplyResource(ResourceType.PremiumCurrency, -30);
        // A decrease is shown at once, without running frames.
        Assert.Equal("120", label.text);

        app.ProfileUtil.LoadFromNetwork(new com.torvinex.pangolin.model.UserProfileTO());
        // Loading an empty network profile shows 0 at once.
        Assert.Equal("0", label.text);
    }

    [Fact]
    public void CountRules()
    {
        using var game = new TestGame();
        var app = game.Boot();
        var symbol = Counter(ResourceType.PremiumCurrency);
        // The bonus label stays hidden until a buff applies.
        Assert.False(bonusLabel.gameObject.activeSelf);
        app.Profile.Buffs.AddBuff(GameConfigHandler.Instance.Data.GetBuffById("gem-bonus"));
        // The gem-bonus buff shows its multiplier as "x1.5".
        Assert.Equal("x1.5", bonusLabel.text);

        symbol.Set(ResourceType.PremiumCurrency, 130, 30, 10);
        game.Run(0.9f);
        // 0.9 s after Set the label is still counting up and reads 110 to 119; it reaches 130 by
        // 2.4 s.
        Assert.InRange(int.Parse(symbol.GetComponent<Text>().text), 110, 119);
        game.Run(1.5f);
        Assert.Equal("130", symbol.GetComponent<Text>().text);

        var keys = Counter(ResourceType.SoftCurrency2, true);
        // With showCap the text is amount/cap with a smaller-size cap, and the fill is 5/10 = 0.5.
        Assert.Equal("5<size=30>/10</size>", keys.GetComponent<Text>().text);
        Assert.Equal(0.5f, keys.GetComponent<Image>().fillAmount);
        Assert.Equal("0<size=30>/30</size>", Counter(ResourceType.EventCurrency1, true).GetComponent<Text>().text);
    }

    [Fact]
    public void BoostSymbolShowsABonusOrATag()
    {
        using var game = new TestGame();
        game.Boot();
        // Loads the tag text that a tag-based boost shows.
        LangConfigHandler.Instance.Load("{\"en\":{\"tag-timed-boost-desc\":\"Double coins\"}}", 2);
        var go = new GameObject("Boost");
        go.SetActive(false);
        var boost = go.AddComponent<ResourceBoostSymbol>();
        var amount = new GameObject("Amount").AddComponent<Text>();
        var duration = new GameObject("Duration").AddComponent<Text>();
        var icon = go.AddComponent<Image>();
        Inspector.Set(boost, "BoostAmountLabel", amount);
        Inspector.Set(boost, "BoostDurationLabel", duration);
        Inspector.Set(boost, "ResourceIcon", icon);
        go.SetActive(true);

        boost.Set(ResourceType.SoftCurrency2, 25, TimeSpan.FromHours(2));
        // 25 becomes "+25%", two hours becomes "for 2h", and the icon follows the resource type.
        Assert.Equal(("+25%", "for 2h", "Icons/Keys"), (amount.text, duration.text, icon.sprite.name));
        Assert.True(duration.enabled);

        var buffs = GameConfigHandler.Instance.Data;
        boost.Set(buffs.GetBuffById("timed-boost"));
        // The timed-boost buff shows its tag text and a bare duration.
        Assert.Equal(("Double coins", "1h", "Icons/TimedBoost"), (amount.text, duration.text, icon.sprite.name));
        boost.Set(buffs.GetBuffById("gem-bonus"));
        Assert.Equal("Double coins", amount.text);
        boost.Set(buffs.GetBuffById("key-recharge"));
        // Gem-bonus keeps the tag text while key-recharge shows a percentage.
        Assert.Equal("+25%", amount.text);

        boost.Set(ResourceType.SoftCurrency2, 25, TimeSpan.Zero);
        // A zero duration hides the duration label.
        Assert.False(duration.gameObject.activeSelf || duration.enabled);
    }
}
