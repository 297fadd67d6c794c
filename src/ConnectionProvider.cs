/*
 * Sets up the game's connection. ConnectionProvider builds one Services object and hands it to the
 * game, user and CMS services and to the login manager, so all of them share one session.
 * StartLogin logs in at the host from AppConfig in a single call. IsConnected needs both that
 * login to have succeeded and the host to be reachable now. TryConnectYieldInstruction lets a
 * coroutine wait on NetworkManager, asking for attempts at a fixed interval until it connects or
 * time runs out. Also here are a network logger, a profile deletion that ends in App.Restart, and
 * a log access flag.
 */
using System.Collections.Generic;
using com.torvinex.network;
using com.torvinex.pangolin.commands;
using com.torvinex.rpc;
using com.torvinex.settings;
using UnityEngine;

public class GameService : AbstractRpcService<BatchRequestHeader, BatchResponseHeader, RequestHeader, ResponseHeader>
{
    public GameService(Services services) : base("game", services)
    {
    }
}

public class UserService : AbstractRpcService<BatchRequestHeader, BatchResponseHeader, RequestHeader, ResponseHeader>
{
    public UserService(Services services) : base("user", services)
    {
    }
}

/// <summary>
/// The game's connection: logs in at the configured host and hands out the services of the session.
/// </summary>
public class ConnectionProvider
{
    public readonly Services Services = new Services();
    public readonly LoginManager LoginManager = new LoginManager();
    public readonly GameService GameService;
    public readonly UserService UserService;
    public readonly com.torvinex.cms.CMSService CMSService;

    public ConnectionProvider()
    {
        // These are built in the constructor because they need Services, which the field
        // initializer has already set before this body runs.
        this.GameService = new GameService(this.Services);
        this.UserService = new UserService(this.Services);
        this.CMSService = new com.torvinex.cms.CMSService(this.Services);
    }

    public bool IsConnectInProgress { get; private set; }

    public bool IsAuthenticated { get; private set; }

    /// <summary>
    /// IsAuthenticated stays true after a successful login, while reachability is checked again on
    /// every read.
    /// </summary>
    public bool IsConnected
    {
        get { return this.IsAuthenticated && this.LoginManager.IsReachable(this.Services); }
    }

    public void StartLogin(LoginStartMode mode)
    {
        // The flag is only true during the Login call, so it never reads true between frames.
        this.IsConnectInProgress = true;
        var host = AppConfig.Selected().Login.host;
        Logger.InfoCh("Login", "Logging in to", host, "mode=", mode);
        this.IsAuthenticated = this.LoginManager.Login(host, this.Services);
        this.IsConnectInProgress = false;
    }
}

/// <summary>
/// Waits until the network is connected or the timeout passes, asking for another attempt at each
/// interval while disconnected.
/// </summary>
public class TryConnectYieldInstruction : CustomYieldInstruction
{
    private readonly NetworkManager network;
    private readonly float interval;
    private readonly float deadline;
    private float nextAttempt;

    public TryConnectYieldInstruction(NetworkManager network, float interval, float timeoutSeconds)
    {
        this.network = network;
        this.interval = interval;
        // Both times are in scene time. With interval 2 and timeout 10 at time 0, attempts come at
        // 2, 4, 6 and 8, each given the time left (8, 6, 4, 2). At 10 the deadline check ends the
        // wait first.
        this.deadline = Time.time + timeoutSeconds;
        this.nextAttempt = Time.time + interval;
    }

    public override bool keepWaiting
    {
        get
        {
            if (this.network.State == NetworkManager.NetworkState.Connected || Time.time >= this.deadline)
            {
                return false;
            }
            if (Time.time >= this.nextAttempt)
            {
                // The next attempt moves on from the scheduled time, not from now, and at most one
                // attempt is made per frame.
                this.nextAttempt += this.interval;
                this.network.TryConnectNow(this.deadline - Time.time);
            }
            return true;
        }
    }
}

namespace Network
{
    public class NetworkLogger : INetworkLogger
    {
        public void Log(string service, INetworkCommand command)
        {
            Logger.InfoCh("net", service, command.Method, "status=", command.CallStatus.Status);
        }
    }
}

public static class NewPlayerUtil
{
    /// <summary>
    /// Deletes the local profile, with hard also the request log and the saved prefs, and restarts.
    /// </summary>
    public static void DeleteProfile(bool hard)
    {
        // The current profile is disposed first, so its MarkDirty no longer writes the file that
        // is deleted next. Restart then finds no file and starts a new player.
        App.Instance.ProfileUtil.ReplaceProfileForRecovery();
        System.IO.File.Delete(PlayerProfileUtil.ProfilePath);
        if (hard)
        {
            NetworkTransactionLog.WipeTransactionLog();
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
        }
        App.Instance.Restart();
    }
}

public static class LogSetup
{
    public static bool PasswordProtectedAccess { get; private set; }

    public static void EnablePasswordProtectedAccess()
    {
        PasswordProtectedAccess = true;
        Logger.InfoCh("log", "Password protected log access enabled");
    }
}
