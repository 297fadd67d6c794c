using System;
using System.Collections.Generic;
using System.Linq;
using com.torvinex.cms;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;
using com.torvinex.settings;
using UnityEngine;

public enum LoginStartMode
{
    Online,
    DevLogin
}

/// <summary>
/// The game's start, on the first scene's root object. Awake boots the config, the profile, the
/// UI and the network; Restart tears that down and boots again from what is saved.
/// </summary>
public class App : MonoBehaviour
{
    public static App Instance { get; private set; }

    public readonly SoundPlayer Sound = new SoundPlayer();

    /// <summary>
    /// Config updates wait here until no race runs or starts.
    /// </summary>
    public readonly Queue<ConfigLoader> PendingConfigLoaders = new Queue<ConfigLoader>();

    public bool IsGameActive;
    public bool IsStartingGame;
    public int FakeGameConfigVersionForServer;
    public int FakeLangConfigVersionForServer;

    // Holds what a restart replaces: the root UI and the runner of the network's coroutines.
    private GameObject session;

    public PlayerProfileUtil ProfileUtil { get; private set; }

    public PlayerProfile Profile
    {
        get { return this.ProfileUtil.Profile; }
    }

    public NetworkManager Network { get; private set; }

    public RootUI RootUI { get; private set; }

    private void Awake()
    {
        Instance = this;
        this.ProfileUtil = new PlayerProfileUtil();
        this.Boot();
    }

    private void Boot()
    {
        GameConfigHandler.Instance.LoadShipped();
        this.ProfileUtil.LoadLocal();

        this.session = new GameObject("Session");
        this.session.transform.SetParent(this.transform, false);
        this.RootUI = this.session.AddComponent<RootUI>();

        this.Network = new NetworkManager();
        this.Network.Init(this.session.AddComponent<PangolinCoroutineRunner>(), this.ProfileUtil,
            (LoginStartMode)Enum.Parse(typeof(LoginStartMode), AppConfig.Selected().StartMode));

        this.StartOnboarding();
    }

    /// <summary>
    /// Shows the first phase of the configured flow that this profile has not seen.
    /// </summary>
    private void StartOnboarding()
    {
        var flow = GameConfigHandler.Instance.GlobalConfig.OnboardingFlow;
        var phase = flow?.Phases.FirstOrDefault(p => !this.Profile.SeenTutorialPhases.Contains(p.id));
        if (phase != null)
        {
            this.RootUI.AddDialogPrefab(Resources.Load<TutorialPhaseDialog>(phase.Prefab)).Init(flow, phase, true);
        }
    }

    private void Update()
    {
        while (this.PendingConfigLoaders.Count > 0 && !this.IsGameActive && !this.IsStartingGame)
        {
            this.PendingConfigLoaders.Dequeue().Apply();
        }
        this.Profile.CheckCounters("Update");

        // An overdue profile is sent once the first sync is done, and not again while one waits
        // to be sent or for its answer.
        var network = this.Network;
        if (network.HaveDoneInitialSync
            && DateTime.UtcNow - network.LastProfileSendTime > TimeSpan.FromSeconds(GameConfigHandler.Instance.GlobalConfig.ProfileSendIntervalSecs)
            && !network.NetworkRequests.Concat(network.AwaitingResponses).OfType<SendProfileRpcCommand>().Any())
        {
            this.ProfileUtil.SaveAndSend(new SendProfileRpcCommand());
        }
    }

    public void Restart()
    {
        this.Network.Teardown(this.ProfileUtil);
        Destroy(this.session);
        this.PendingConfigLoaders.Clear();
        this.Boot();
    }
}

public class SoundPlayer
{
    /// <summary>
    /// Hands the clip to the engine; an empty name plays nothing.
    /// </summary>
    public void Play(string sound)
    {
        if (!string.IsNullOrEmpty(sound))
        {
            AudioSource.PlayClipAtPoint(ResourceCache.Load<AudioClip>("Sounds/" + sound), default(Vector3));
        }
    }
}
