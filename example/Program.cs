// The host's part: plays the engine for the game's first scene. It creates the App object and the
// scene's HUD, runs frames at a fixed step, taps the rate prompt's buttons as the arguments say,
// and prints what the screen shows as it changes. Usage: [yes|no] [yes|no]
using System;
using System.Collections.Generic;
using System.Linq;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using com.torvinex.settings;
using com.torvinex.unityui;
using PangolinServer;
using UnityEditor;
using UnityEngine;
using UnityEngine.UI;

// Any argument other than "yes" in any case becomes "No", so each tap looks for a button named
// either Yes or No.
var answers = args.Select(a => a.ToLowerInvariant() == "yes" ? "Yes" : "No").ToArray();
Console.WriteLine("Data folder: " + Application.persistentDataPath);
var server = GameServer.At(AppConfig.Selected().Login.host);

// AddComponent runs App.Awake at once, which boots the config, profile, UI and network, so the HUD
// built below already has a profile to read.
var app = new GameObject("App").AddComponent<App>();

var counter = new GameObject("GemCounter");
// The counter stays inactive while its tracked resource, tally time and label are set, and is only
// enabled once they are in place.
counter.SetActive(false);
var symbol = counter.AddComponent<ResourceSymbol>();
symbol.AutoTrackResource = ResourceType.PremiumCurrency;
symbol.TallyDuration = 1f;
Inspector.Set(symbol, "AmountLabel", counter.AddComponent<Text>());
counter.SetActive(true);

var boost = new GameObject("KeyBoost").AddComponent<ResourceBoostSymbol>();
Inspector.Set(boost, "BoostAmountLabel", new GameObject("KeyBoostAmount").AddComponent<Text>());
Inspector.Set(boost, "BoostDurationLabel", new GameObject("KeyBoostDuration").AddComponent<Text>());
var keyBoost = GameConfigHandler.Instance.Data.GetBuffById("key-recharge");
boost.Set(ResourceType.SoftCurrency2, keyBoost.KeyRechargeRateBonusPercent, TimeSpan.FromSeconds(keyBoost.DurationSeconds));

var shown = new Dictionary<Text, string>();
// Steps the engine in fixed 1/30 s frames, about 30 per second asked for. After each frame it
// prints every Text whose content differs from what it last printed. Texts that sit on a
// ButtonSymbol object, which are button labels, are skipped.
void RunFrames(float seconds)
{
    for (var t = 0f; t < seconds; t += 1 / 30f)
    {
        EngineLoop.Frame(1 / 30f);
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>().Where(x => x.GetComponent<ButtonSymbol>() == null))
        {
            if (!shown.TryGetValue(text, out var last) || last != text.text)
            {
                shown[text] = text.text;
                Console.WriteLine($"[screen] {text.name}: {text.text}");
            }
        }
    }
}

// Finds the first button with that name whose parent's name starts with the dialog name. The
// prefix match also catches the name of an instantiated copy, which Unity gives a "(Clone)"
// suffix.
bool Tap(string dialog, string button)
{
    var target = UnityEngine.Object.FindObjectsOfType<ButtonSymbol>()
        .FirstOrDefault(b => b.name == button && b.transform.parent.name.StartsWith(dialog));
    // Unity's bool conversion is false for a missing object.
    var found = (bool)target;
    Console.WriteLine(found ? $"[tap] {dialog} {button}" : $"[tap] no {dialog} on screen");
    target?.Click();
    return found;
}

RunFrames(1f);
// The second answer is tapped only if the first dialog was found, after one second of frames has
// let the screen change.
if (answers.Length > 0 && Tap("RateGameTutorialPhase", answers[0]))
{
    RunFrames(1f);
    if (answers.Length > 1)
    {
        Tap("RateGameDialog", answers[1]);
    }
}
RunFrames(3f);

Console.WriteLine("Network: " + app.Network.State);
// Looks up the server's copy of this client's account and decodes its saved profile bytes the same
// way the local file is read.
var account = server.AccountByClide(app.Network.ConnectionProvider.Services.Authentication.Clide);
var saved = account.Profile == null ? null : raksha.ProtoInput.FromBytes<UserProfileTO>(account.Profile);
Console.WriteLine($"Server account {account.Clide}: profile {(saved == null ? "none" : saved.Name + ", gems " + saved.Resources.FirstOrDefault(r => r.type == ResourceType.PremiumCurrency)?.amount)}");
