/*
 * Serves a game config (version 2) and a language config (version 3) that are newer than the
 * boot's, connects while a race is flagged active, and checks that both downloaded configs wait as
 * pending loaders with nothing applied. Once the race flag clears, the new game config is expected
 * to be applied and to unlock the flame skin, and the new language config to be applied and change
 * the OK button text.
 */
using System;
using System.IO;
using com.torvinex.pangolin.config;
using PangolinServer;
using Xunit;

public class ConfigUpdateTests
{
    [Fact]
    public void ANewerConfigOnTheServerReachesTheGameOnceNoRaceRuns()
    {
        using var game = new TestGame();
        var shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GameConfig.json"));
        // Adding autoUnlock beside the liveries entry is the only change from the shipped file.
        game.Server.Configs["game"] = new ConfigDocument { Version = 2, Data = shipped.Replace("\"liveries\": 8", "\"liveries\": 8, \"autoUnlock\": true") };
        game.Server.Configs["lang"] = new ConfigDocument { Version = 3, Data = "{\"en\":{\"button-ok\":\"Fine\"}}" };
        var app = game.Boot();
        var flame = GameConfigHandler.Instance.Data.GetSkinConfigById("skin-flame");
        app.IsGameActive = true;
        app.Network.TryConnectNow(1f);
        game.Run(0.3f);
        Assert.Equal(2, app.PendingConfigLoaders.Count);
        Assert.False(app.Profile.Skins.IsSkinUnlocked(flame));

        app.IsGameActive = false;
        game.Run(0.1f);
        Assert.Equal(2, GameConfigHandler.Instance.version);
        Assert.True(app.Profile.Skins.IsSkinUnlocked(GameConfigHandler.Instance.Data.GetSkinConfigById("skin-flame")));
        // The owned car's default skin stays unlocked.
        Assert.True(app.Profile.Skins.IsSkinUnlocked(GameConfigHandler.Instance.Data.GetSkinConfigById("skin-rookie")));
        Assert.Equal("Fine", Lang.Tran("button-ok", "OK"));
    }
}
