/*
 * Gives each test its own game: the constructor resets the engine loop and the fake servers,
 * points both data folders at a new temporary folder, clears the start mode, loads an empty
 * language table and captures console output. Dispose resets the loop, restores the console and
 * deletes the folder. Tests run one at a time because all of this is static state shared by the
 * whole process.
 */
using System;
using System.IO;
using System.Linq;
using com.torvinex.pangolin.config;
using com.torvinex.unityui;
using PangolinServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Boots the game the way its first scene does, on a fresh data folder and a fresh server, and
/// captures what the engine prints.
/// </summary>
public sealed class TestGame : IDisposable
{
    public readonly StringWriter Output = new StringWriter();
    /// <summary>
    /// A new GUID per instance, so no test sees another test's files.
    /// </summary>
    public readonly string DataPath = Path.Combine(Path.GetTempPath(), "pangolin-test-" + Guid.NewGuid().ToString("N"));
    private readonly TextWriter console = Console.Out;

    public TestGame()
    {
        EngineLoop.Reset();
        GameServer.ResetAll();
        Environment.SetEnvironmentVariable("PANGOLIN_DATA", DataPath);
        Environment.SetEnvironmentVariable("PANGOLIN_SERVER_DATA", Path.Combine(DataPath, "server"));
        // A DevLogin set by an earlier test does not carry over.
        Environment.SetEnvironmentVariable("PANGOLIN_START_MODE", null);
        LangConfigHandler.Instance.Load("{}", 0);
        Console.SetOut(Output);
    }

    public GameServer Server => GameServer.At("localhost");

    public App App => App.Instance;

    public App Boot()
    {
        new GameObject("App").AddComponent<App>();
        return App.Instance;
    }

    public void Run(float seconds)
    {
        // Steps fixed 0.05 s frames while the elapsed time is below the target, so 0.12 runs three
        // frames (at 0, 0.05 and 0.1).
        for (var t = 0f; t < seconds; t += 0.05f)
        {
            EngineLoop.Frame(0.05f);
        }
    }

    /// <summary>
    /// Looks up the server account by the clide the client currently authenticates with, so it
    /// follows any change of clide.
    /// </summary>
    public Account Account => Server.AccountByClide(App.Network.ConnectionProvider.Services.Authentication.Clide);

    /// <summary>
    /// Clicks the first button whose label matches; First throws if none does.
    /// </summary>
    public static void Tap(string label) =>
        UnityEngine.Object.FindObjectsOfType<ButtonSymbol>().First(b => b.Label.text == label).Click();

    public void Dispose()
    {
        EngineLoop.Reset();
        Console.SetOut(console);
        if (Directory.Exists(DataPath))
        {
            Directory.Delete(DataPath, true);
        }
    }
}
