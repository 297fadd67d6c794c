/*
 * Keeps the game's link to the server. Init starts a coroutine that cycles through Disconnected,
 * Connecting and Connected: it logs in through ConnectionProvider, runs a one-off sync, and then
 * on each pass dispatches queued requests and polls once for new config. Requests enter through
 * EnqueueRequest, which may drop older queued ones or the new one via ApplySuperceding, and writes
 * new ones to a NetworkTransactionLog so they survive restarts; Init reloads and re-queues those
 * files. Dispatched requests wait in AwaitingResponses until they finish, and then their file is
 * discarded. Nothing queued is sent until RecievedPlayerProfile sets HaveDoneInitialSync; that
 * method also applies server profiles and handles recovery and clide changes.
 */
#undef NETWORK_SPAM
#define NETWORK_SPAM

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using com.torvinex.cms;
using com.torvinex.network;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;
using com.torvinex.pangolin.model;
using com.torvinex.rpc;
using com.torvinex.settings;

using UnityEngine;
using UnityEngine.Events;

using Version = com.torvinex.pangolin.config.Version;

public class NetworkManager
{
    /// <summary>
    /// The states NetworkTask switches on; every real change made through the State setter raises
    /// OnNetworkStateChanged.
    /// </summary>
    public enum NetworkState
    {
        Disconnected,

        Connecting,

        Connected
    }

    /// <summary>
    /// The PlayerPrefs key under which the last profile send time is kept as a string of Unix
    /// seconds.
    /// </summary>
    private const string LAST_PROFILE_SEND_TIME_PREF = "pangolin.LastProfileSendTime";

    private NetworkState _state;
    /// <summary>
    /// Set by ConnectToNetwork when a login starts; together with MininumConnectionAttemptWait it
    /// gates the next automatic attempt.
    /// </summary>
    public DateTime LastConnectionAttemptTime;

    /// <summary>
    /// Set to 10 seconds in the constructor: after an attempt at time T, no automatic attempt
    /// starts before T+10s unless TryConnectNow set tryConnectNow.
    /// </summary>
    public TimeSpan MininumConnectionAttemptWait;

    private IPangolinCoroutineRunner CoroutineRunner;

    private NetworkTransactionLog transactionLog;

    /// <summary>
    /// Gates both the dispatch of NetworkRequests in ConnectedLoop and the SyncRpcCommand in
    /// WaitForConnection; RecievedPlayerProfile sets it, and resets it to block sending when the
    /// account appears to have moved to another device.
    /// </summary>
    public bool HaveDoneInitialSync = false;

    /// <summary>
    /// Starts as an empty lambda so the State setter can invoke it without a null check.
    /// </summary>
    public Action<NetworkState> OnNetworkStateChanged = a => { };

    /// <summary>
    /// While true, ConnectedLoop runs one CMS fetch and then clears it; setting it to true again
    /// triggers another fetch.
    /// </summary>
    public bool CheckForNewCMS = true;

    /// <summary>
    /// Requests already handed to GameService; they stay here until their status is success or
    /// error, and then their log file is deleted.
    /// </summary>
    public readonly List<IPersistedNetworkRequest> AwaitingResponses = new List<IPersistedNetworkRequest>();

    /// <summary>
    /// Pending requests in enqueue order; ApplySuperceding scans this list from the end, and
    /// ConnectedLoop sends a prefix of it.
    /// </summary>
    public readonly List<IPersistedNetworkRequest> NetworkRequests = new List<IPersistedNetworkRequest>();

    private LoginStartMode StartMode;

    public LeagueRoomModel LeagueRoom = new LeagueRoomModel();

    public Action<string> OnRecoverLogin = a => { };

    public Action<bool> OnBanInfo = a => { };

    /// <summary>
    /// Set by TryConnectNow so ConnectToNetwork skips its waiting loop; cleared as soon as the
    /// attempt starts.
    /// </summary>
    private bool tryConnectNow;

    private DateTime lastProfileSendTime;

    public NetworkManager()
    {
        MininumConnectionAttemptWait = TimeSpan.FromSeconds(10);

        this.transactionLog = new NetworkTransactionLog();

        // A missing pref falls back to "0", which becomes the Unix epoch; a non-numeric stored
        // value makes Convert.ToInt64 throw inside the constructor.
        var lastProfileSendTimeStr = PlayerPrefs.GetString(NetworkManager.LAST_PROFILE_SEND_TIME_PREF, "0");
        var lastProfileSendTimeUnixSecs = Convert.ToInt64(lastProfileSendTimeStr);
        this.lastProfileSendTime = DateUtils.UnixSecondsToDateTime(lastProfileSendTimeUnixSecs);

        // Static fields of a generic class exist separately for each closed type, so the shared
        // logger must be assigned to both the cms and the commands header instantiations.
        var networkLogger = new Network.NetworkLogger();
        AbstractRpcService<com.torvinex.cms.BatchRequestHeader, com.torvinex.cms.BatchResponseHeader,
            com.torvinex.cms.RequestHeader, com.torvinex.cms.ResponseHeader>.NetworkLogger = networkLogger;
        AbstractRpcService<com.torvinex.pangolin.commands.BatchRequestHeader, com.torvinex.pangolin.commands.BatchResponseHeader,
            com.torvinex.pangolin.commands.RequestHeader, com.torvinex.pangolin.commands.ResponseHeader>.NetworkLogger = networkLogger;
    }

    public NetworkState State
    {
        get { return this._state; }
        private set
        {
            // Assigning the current value again raises no event.
            if (this._state != value)
            {
                this._state = value;
                this.OnNetworkStateChanged(this._state);
            }
        }
    }

    public ConnectionProvider ConnectionProvider { get; private set; }

    public bool IsAwaitingResponses
    {
        get
        {
            // True while any dispatched request has not yet been seen with a final status by
            // ConnectedLoop.
            return this.AwaitingResponses.Any();
        }
    }

    /// <summary>
    /// Cleared at the end of every connected pass whether or not anything was sent, so a flush
    /// requested before the initial sync has no effect.
    /// </summary>
    public bool IsForceFlushPending { get; private set; }

    public DateTime LastProfileSendTime
    {
        get { return this.lastProfileSendTime; }
    }

    public bool AccountRecoveryInProgress { get; set; }

    /// <summary>
    /// Should be called after we successfully send a rpc with the profile attached.
    /// </summary>
    public void MarkLastProfileSendTime()
    {
        // Persisted as whole Unix seconds, so the value reloaded after a restart loses the
        // sub-second part; Save writes it to disk at once.
        this.lastProfileSendTime = DateTime.UtcNow;

        var lastProfileSentTimeUnixSecs = DateUtils.DateTimeToUnixSecs(this.lastProfileSendTime);
        PlayerPrefs.SetString(NetworkManager.LAST_PROFILE_SEND_TIME_PREF, lastProfileSentTimeUnixSecs.ToString());
        PlayerPrefs.Save();
    }

    public void Init(IPangolinCoroutineRunner coroutineRunner, PlayerProfileUtil profileUtil, LoginStartMode startMode)
    {
        this.CoroutineRunner = coroutineRunner;

        // Reward claims on the profile bus become persisted ConsumeRewardsCommand requests;
        // Teardown removes this listener.
        profileUtil.CurrentProfileBus.AddListener<ServerRewardClaimStartEvent>(this.OnServerRewardClaimStart);

        this.ConnectionProvider = new ConnectionProvider();

        this.State = NetworkState.Disconnected;

        this.StartMode = startMode;

        // A pending restore cinta is left by RecoverAccount before it restarts the app, so its
        // presence marks a recovery still in progress.
        var cinta = CintaProvider.PendingRestoreCinta;
        this.AccountRecoveryInProgress = !string.IsNullOrEmpty(cinta);

        // The coroutine yields once before doing any work, so the log loaded below is already
        // queued by the time it first runs.
        CoroutineRunner.StartProfiledCoroutine("NetworkTask", NetworkTask());

        var loadedRequests = transactionLog.LoadLog();
        foreach (var item in loadedRequests)
        {
            // Reloaded items are passed with isNew false, so they keep their stored config version
            // and are not written to the log a second time; items rejected by superceding have
            // their files deleted.
            bool shouldKeepItem = EnqueueRequest(item, false);
            if (!shouldKeepItem)
            {
                transactionLog.DiscardItem(item);
            }
        }
    }

    public void Teardown(PlayerProfileUtil profileUtil)
    {
        profileUtil.CurrentProfileBus.RemoveListener<ServerRewardClaimStartEvent>(this.OnServerRewardClaimStart);
    }

    public void ForceFlushAllPending()
    {
        this.IsForceFlushPending = true;
    }

    public void MarkProfileForInstantSend()
    {
        // Not written to PlayerPrefs, so a restart brings back the saved time; DateTime.MinValue
        // makes the time look as old as possible to any elapsed-time check.
        this.lastProfileSendTime = DateTime.MinValue;
    }

    /// <summary>
    /// Returns whether cmd was kept. New commands are stamped with the current config first,
    /// because ApplySuperceding compares GameConfigVersion, and only kept new commands are written
    /// to the log.
    /// </summary>
    public bool EnqueueRequest(IPersistedNetworkRequest cmd, bool isNew = true)
    {
        if (isNew)
        {
            cmd.SetCurrentConfig();
        }

        var canEnqueue = this.ApplySuperceding(cmd);
        if (canEnqueue)
        {
            if (isNew)
            {
                this.transactionLog.StoreItem(cmd);
            }

            this.NetworkRequests.Add(cmd);
        }

        return canEnqueue;
    }

    /// <summary>
    /// Walks the queue from newest to oldest, and each older request decides. Example: queue
    /// [A(v1), B(v2)] and new C(v2): B is asked first; if it answers Supercedes, it is removed and
    /// its file deleted; the walk then stops at A because its version differs, and the method
    /// returns true. Removals made before a NewerShouldBeDiscarded answer stay in effect.
    /// </summary>
    private bool ApplySuperceding(IPersistedNetworkRequest cmd)
    {
        for (int i = this.NetworkRequests.Count - 1; i >= 0; i--)
        {
            var req = this.NetworkRequests[i];
            if (req.GameConfigVersion != cmd.GameConfigVersion)
            {
                // Stop processing, if we've processed back to a different version, nothing could supercede this means
                return true;
            }

            NetworkRequestSupercedability supercedability = req.IsSupercededBy(cmd);
            switch (supercedability)
            {
                case NetworkRequestSupercedability.CannotGoFurtherBack:
                    return true;
                case NetworkRequestSupercedability.DoesNotSupercede:
                    break;
                case NetworkRequestSupercedability.Supercedes:
                    // Removing at i while counting down leaves the lower indices still to be
                    // visited unchanged.
                    this.NetworkRequests.RemoveAt(i);
                    this.transactionLog.DiscardItem(req);
                    break;
                case NetworkRequestSupercedability.NewerShouldBeDiscarded:
                    return false;
            }
        }

        return true;
    }

    private void OnServerRewardClaimStart(ServerRewardClaimStartEvent e)
    {
        var cmd = ConsumeRewardsCommand.Create(e.Rewards, e.UserInitiated);
        EnqueueRequest(cmd);
	}

    public void RecievedPlayerProfile(UserProfileTO userProfileTo, bool applyProfile, bool isDebug)
    {
        if (isDebug)
        {
            LogSetup.EnablePasswordProtectedAccess();
        }

        // Set first so queued requests can be dispatched; the clide check below can reset it.
        this.HaveDoneInitialSync = true;

        if (this.StartMode == LoginStartMode.DevLogin)
        {
            if (userProfileTo == null)
            {
                App.Instance.ProfileUtil.CreateNewPlayerIfNeeded();
            }
        }

        var cinta = CintaProvider.PendingRestoreCinta;
        var accountJustRecovered = !string.IsNullOrEmpty(cinta);

        if (userProfileTo != null)
        {
            // A server profile replaces the local one only when the server asks for it, on a dev
            // login, or right after a restore.
            if (applyProfile || this.StartMode == LoginStartMode.DevLogin || accountJustRecovered)
            {
                App.Instance.ProfileUtil.LoadFromNetwork(userProfileTo);
                // Pending and awaiting requests were built against the replaced profile, so they
                // are dropped along with their log files.
                this.ClearQueue();
                this.LeagueRoom.SetSeenLeagueScores();

                if (!accountJustRecovered)
                {
                    // This goes straight to GameService.Queue, bypassing NetworkRequests and the
                    // transaction log.
                    var cmd = new CompleteRestoreAuditCommand();
                    cmd.SetCurrentConfig();
                    this.ConnectionProvider.GameService.Queue(cmd);
                }
                else
                {
                    // Hands the recovered cinta to the authenticator and clears the pending value,
                    // so the next start is not treated as a recovery.
                    this.ConnectionProvider.LoginManager.Authenticator.CintaProvider.Cinta = cinta;
                    CintaProvider.PendingRestoreCinta = null;
                }
            }
        }

        this.AccountRecoveryInProgress = false;

        // Handle possible recovery attempt using a highscore from the network
        var networkClide = this.ConnectionProvider.Services.Authentication.Clide;
        var profile = App.Instance.Profile;
        if (userProfileTo != null)
        {
            var highScoreStat = ArrayUtils.Find(userProfileTo.Stats, s => s.Stat == StatType.HighScore);
            // Only a strictly greater server score offers recovery. Example: server 12500 and
            // local 9000 show "12,500" and "9,000"; equal scores show no dialog.
            if (highScoreStat != null && highScoreStat.Amount > profile.Stats.Get(StatType.HighScore))
            {
                var dialogBody =
                    Lang.Tran("recover-via-highscore",
                        new Dictionary<string, string>
                        {
                            { "ServerHighScore", StringUtils.AddCommasToLong(highScoreStat.Amount) },
                            { "LocalHighScore", StringUtils.AddCommasToLong(profile.Stats.Get(StatType.HighScore)) }
                        },
                        "We found an account on the server with a greater high-score ([ServerHighScore]) than on this" +
                        " device ([LocalHighScore]). Would you like to recover that account?");


                var recoverPlayerProfile = userProfileTo;
                var recoverButtons = new[]
                    {
                        new BasicDialog.Button()
                        {
                            Text = Lang.Tran("button-recover-from-server", "Recover"),
                            IsClose = true,
                            Action = () =>
                            {
                                this.DoRecoverProfile(recoverPlayerProfile);
                            }
                        },
                        new BasicDialog.Button()
                        {
                            Text = Lang.Tran("button-recover-dont-recover", "Don't recover"),
                            IsClose = true
                        }
                    };
                BasicDialog.AppendSequence(new BasicDialog.Parameters(dialogBody, true, recoverButtons));
            }
        }
        else
        {
            // Reached only when the server sent no profile: the first clide seen is stored, and a
            // different later clide is judged by comparing hosts.
            if (string.IsNullOrEmpty(profile.ServerClide))
            {
                Logger.InfoCh("Login", "We got a network clide for the first time", networkClide);
                profile.ServerClide = networkClide;
            }
            else if (networkClide != profile.ServerClide)
            {
                // We want to do this to support the case of two users with the same profile in playing on two devices.
                // Infact it should also correctly handle the case of two users on the same device.
                var ourHost = AppConfig.Selected().Login.host;
                var networkHost = this.ConnectionProvider.Services.Config.NetConfig.host;
                // On the same host a changed clide is taken to mean a move to another device; on a
                // different host it is taken as a redirect, only logged, and the stored clide is
                // kept.
                if (networkHost == ourHost)
                {
                    // We've logged into the same endpoint we started with, but we've got a different clide now.
                    // We're assuming this means there's been a recover to a new device, and that we should
                    // show a dialog saying this device is no longer the owner, and if it's not expected,
                    // the user should start a conversation.

                    // We need to block the game so that no other requests are sent during this dialog
                    this.HaveDoneInitialSync = false;

                    Logger.WarnCh("Login",
                        "We got a new network clide. Assuming this account was recovered to another device. oldServerClide=",
                        profile.ServerClide, "newServerClide=", networkClide);
                    ConfirmDialog.AppendSequence(
                        new ConfirmDialog.Parameters(
                            Lang.Tran("help-recoverycodes-migrationconfirm", "You've moved this account to a new device"
                                + " with a recovery code. This means it is no longer available to play on this device.\n\nYou can"
                                + " start a New Game and begin playing from scratch on this device, or contact us if"
                                + " this is unexpected."),
                            Lang.Tran("button-newgame", "New Game"),
                            () => NewPlayerUtil.DeleteProfile(hard: true),
                            null,
                            "UIPrefabs/RecoveryCodeMigrationConfirm",
                            string.Empty));
                }
                else
                {
                    Logger.InfoCh("Login",
                        "We got a new network clide. Assuming we were redirected from ", ourHost, " to ", networkHost);
                }
            }
        }

        if (profile.LeagueBossKilled)
        {
            // RequestLeaguePromotion does nothing if the config has no room for this tier.
            var nextTier = profile.LeagueTier + 1;
            this.RequestLeaguePromotion(nextTier);
        }
    }

    private void DoRecoverProfile(UserProfileTO userProfileTo)
    {
        App.Instance.ProfileUtil.ReplaceProfileForRecovery();
        PlayerProfileUtil.SaveProfile(userProfileTo);
        App.Instance.Restart();

        Logger.WarnCh("save",
            "User chose to recover profile recoveryLocalClide=", userProfileTo.LocalClide,
            "recoveryServerClide=", userProfileTo.ServerClide, "recoveredHighScore=",
            ArrayUtils.Find(userProfileTo.Stats, s => s.Stat == StatType.HighScore).Amount);
    }

    /// <summary>
    /// One shared builder is reused for every call; setting Length to 0 empties it.
    /// </summary>
    private static StringBuilder leagueRoomStringBuilder = new StringBuilder();
    [Conditional("NETWORK_SPAM")]
    private void DebugPrintLeagueRoom(LeagueRoomTO room)
    {
        var buff = NetworkManager.leagueRoomStringBuilder;
        buff.Length = 0;
        
        if (room == null)
        {
            buff.Append("room == null");
        }
        else if (room.Entries == null)
        {
            buff.Append("room.Entries == null");
        }
        else
        {
            buff.Append("League Room Info\n");
            for (int i = 0; i < room.Entries.Length; i++)
            {
                var entry = room.Entries[i];
                if (entry == null)
                {
                    buff.Append(string.Format("Entry {0} - NULL!\n", i+1));
                    continue;
                }
                
                buff.Append("Entry ").Append(i+1).Append(" - name=");
                if (entry.PlayerInfo == null)
                {
                    buff.Append("NO PLAYER INFO");
                }
                else
                {
                    buff.Append(entry.PlayerInfo.Name);
                }
                buff.Append(" - score=").Append(entry.Score);
            }
        }
    }

    public void RecievedLeagueRoom(LeagueRoomTO room)
    {
        this.LeagueRoom.RecieveNewData(room);
    }

    public void CheckRequestLeagueRoom()
    {
        // Asks only while the room is not full. Example: with MaxPlayersPerRoom 30 and 28 entries,
        // an update for the current tier's room is queued.
        if (this.LeagueRoom.Entries.Count < GameConfigHandler.Instance.GlobalConfig.MaxPlayersPerRoom)
        {
            var targetRoom = GameConfigHandler.Instance.GetLeagueRoom(App.Instance.Profile.LeagueTier);
            var cmd = new UpdateLeagueRoomRpcCommand(targetRoom);
            EnqueueRequest(cmd);
        }
    }

    public void SyncCommandCompleted()
    {
        // A dev login is used only until the first sync completes; later logins use Online mode.
        if (this.StartMode == LoginStartMode.DevLogin)
        {
            this.StartMode = LoginStartMode.Online;
        }
    }

    public void RefreshLeaderboardData()
    {
        this.LeagueRoom.StartRefresh();
    }

    public void RequestLeaguePromotion(int to)
    {
        var targetRoom = GameConfigHandler.Instance.GetLeagueRoom(to);
        if (targetRoom != null)
        {
            App.Instance.Profile.CheckCounters("RequestLeaguePromotion");
            // The true flag marks this as a promotion; it is sent through SaveAndSend rather than
            // the persisted queue.
            var cmd = new UpdateLeagueRoomRpcCommand(targetRoom, true);
            App.Instance.ProfileUtil.SaveAndSend(cmd);
        }
    }

    public IEnumerator RequestEventStart(string eventId, Action<StartEventResp> responseHandler)
    {
        // When not connected, this returns at once and responseHandler is never called; the
        // command is run directly and not persisted.
        if (this.State != NetworkState.Connected)
        {
            yield break;
        }

        var cmd = new StartEventCommand(eventId, responseHandler);
        yield return this.ConnectionProvider.GameService.ExecuteCoroutine(cmd);
    }

    public void NotifyEventMissionStart(string eventId, string missionId)
    {
        var cmd = new StartEventMissionRpcCommand(eventId, missionId);
        // Mission start goes through the persisted queue, while completion below goes through
        // SaveAndSend.
        EnqueueRequest(cmd);
    }

    public void NotifyEventMissionCompleted(string eventId, string missionId)
    {
        var cmd = new CompleteEventMissionRpcCommand(eventId, missionId);
        App.Instance.ProfileUtil.SaveAndSend(cmd);
    }

    [Conditional("NETWORK_SPAM")]
    private void NetworkDebugLog(string msg)
    {
    }

    private IEnumerator NetworkTask()
    {
        // let others initialize
        yield return null;

        while (true)
        {
            // same as Abort, but with a frame delay so that apps can process any teardowns that might need to occur
            yield return null;

            // The checks run one after another, so a single pass can move from Disconnected
            // through Connecting to Connected; each phase is yielded on before the next state is
            // checked.
            if (this.State == NetworkState.Disconnected)
            {
                yield return CoroutineRunner.StartProfiledCoroutine("ConnectToNetwork", this.ConnectToNetwork());
            }

            if (this.State == NetworkState.Connecting)
            {
                yield return CoroutineRunner.StartProfiledCoroutine("WaitForConnection", this.WaitForConnection());
            }

            if (this.State == NetworkState.Connected)
            {
                yield return CoroutineRunner.StartProfiledCoroutine("ConnectedLoop", this.ConnectedLoop());
            }
        }
    }

    /// <summary>
    /// Requests an immediate connection attempt when not connected, and returns an instruction
    /// that waits for the connection, or null when already connected.
    /// </summary>
    /// <param name="timeoutSeconds">Timeout seconds.</param>
    public TryConnectYieldInstruction TryConnectNow(float timeoutSeconds)
    {
        // From Disconnected this sets tryConnectNow so the next attempt starts without waiting;
        // from Connecting it only waits. When connected it returns null, which a caller's yield
        // treats as a one-frame wait.
        if (this.State == NetworkState.Disconnected || this.State == NetworkState.Connecting)
        {
            if (this.State == NetworkState.Disconnected)
            {
                tryConnectNow = true;
            }

            // Try at least ~3 times, but if this is below 2 frames we're wasting our time, as any frame
            // will take longer than this.
            var interval = Mathf.Max(timeoutSeconds / 3f, Time.unscaledDeltaTime * 2f);
            return new TryConnectYieldInstruction(this, interval, timeoutSeconds);
        }

        return null;
    }

    public IEnumerator RecoverAccount(string recoveryCode)
    {
        // Re-entry guard.
        if (this.AccountRecoveryInProgress)
        {
            yield break;
        }

        this.AccountRecoveryInProgress = true;

        if (this.State == NetworkState.Disconnected)
        {
            // Waits at most about 3 seconds for a connection before the check below.
            yield return App.Instance.Network.TryConnectNow(3.0f);
        }

        // Fails without a connected, authenticated session: a dialog is shown, OnRecoverLogin
        // receives null, and the guard flag is cleared.
        if (this.State != NetworkState.Connected || !this.ConnectionProvider.IsAuthenticated)
        {
            Logger.WarnCh("auth",
                "Could not connect to start account recovery");
            BasicDialog.AppendSequence(
                Lang.Tran("help-recoverynoconnect",
                    "Cannot connect to server."), true);
            this.OnRecoverLogin(null);
            this.AccountRecoveryInProgress = false;
            yield break;
        }
        else
        {
            Logger.InfoCh("auth",
                "Attempting account recovery");

            var cmd = new RecoverLoginCommand(recoveryCode, true);
            yield return this.ConnectionProvider.UserService.ExecuteCoroutine(cmd);
            // The callback gets whatever cinta the server returned, which is empty or null when
            // recovery failed.
            this.OnRecoverLogin(cmd.RecoveredCinta);

            if (string.IsNullOrEmpty(cmd.RecoveredCinta))
            {
                Logger.WarnCh("auth",
                    "Account recovery failed");
            }
            else
            {
                Logger.InfoCh("auth",
                    "Cinta recovered successfully");
                // After the restart, Init sees this pending cinta and marks recovery in progress,
                // and RecievedPlayerProfile then applies the server profile.
                CintaProvider.PendingRestoreCinta = cmd.RecoveredCinta;
                EnvironmentPrefs.Save();
                App.Instance.Restart();
            }
        }

        this.AccountRecoveryInProgress = false;
    }

    private IEnumerator ConnectToNetwork()
    {
        // Unless tryConnectNow is set, it waits while a game is running or starting, or within the
        // minimum wait. Example: last attempt at T, now T+4s, so it keeps waiting; at T+10s with
        // no game active it proceeds.
        while (!tryConnectNow && (App.Instance.IsGameActive || App.Instance.IsStartingGame ||
               DateTime.UtcNow < this.LastConnectionAttemptTime + this.MininumConnectionAttemptWait))
        {
            yield return null;
        }

        yield return null;

        // The state changes before StartLogin, so NetworkTask then goes on to WaitForConnection.
        this.State = NetworkState.Connecting;

        tryConnectNow = false;

        this.LastConnectionAttemptTime = DateTime.UtcNow;
        this.ConnectionProvider.StartLogin(this.StartMode);
    }

    private IEnumerator WaitForConnection()
    {
        while (this.ConnectionProvider.IsConnectInProgress)
        {
            yield return null;
        }

        // A failed login goes back to Disconnected, so the next attempt waits out
        // MininumConnectionAttemptWait again.
        if (this.ConnectionProvider.IsAuthenticated)
        {
            if (!HaveDoneInitialSync)
            {
                // The sync is sent straight to GameService and polled until it leaves NOT_STARTED
                // and IN_PROGRESS; the state becomes Connected whether it ended in success or
                // error.
                var cmd = new SyncRpcCommand();
                this.ConnectionProvider.GameService.Queue(cmd);
                while (cmd.CallStatus == null || cmd.CallStatus.Status == NetworkCallStatus.NOT_STARTED ||
                       cmd.CallStatus.Status == NetworkCallStatus.IN_PROGRESS)
                {
                    yield return null;
                }
            }

            this.State = NetworkState.Connected;
        }
        else
        {
            if (this.AccountRecoveryInProgress)
            {
                Logger.WarnCh("Login", "Account recovery was in progress, but net auth failed.");
            }

            this.State = NetworkState.Disconnected;
        }
    }

    private IEnumerator ConnectedLoop()
    {
        // Ends once the connection drops: the state is set to Disconnected and the loop condition
        // is checked again.
        while (this.State == NetworkState.Connected)
        {
            yield return null;

            if (!this.ConnectionProvider.IsConnected)
            {
                this.State = NetworkState.Disconnected;
                continue;
            }

            // Let's remove done responses
            for (int i = 0; i < this.AwaitingResponses.Count; i++)
            {
                var request = this.AwaitingResponses[i];
                // Requests that have no status yet stay awaited.
                if (request.CallStatus == null)
                {
                    continue;
                }

                switch (request.CallStatus.Status)
                {
                    case NetworkCallStatus.STATUS_SUCCESS:
                    case NetworkCallStatus.STATUS_ERROR:
                        // The decrement makes the next pass of the loop look at the element that
                        // moved into slot i.
                        this.AwaitingResponses.RemoveAt(i--);
                        this.transactionLog.DiscardItem(request);
                        break;
                }
            }

            if (this.HaveDoneInitialSync && this.NetworkRequests.Count > 0)
            {
                // Sends when a flush was requested or any request is unwilling to wait.
                var willSendRequests = this.IsForceFlushPending ||
                           !this.NetworkRequests.All(r => r.ShouldWaitForDispatch());

                if (willSendRequests)
                {
                    // Everything up to and including the last request that must not wait goes out
                    // in order, including earlier ones that could wait. Example: [A wait, B
                    // no-wait, C wait] sends A and B and keeps C; a force flush sends all three.
                    var lastIndex = this.NetworkRequests.FindLastIndex(
                        r => this.IsForceFlushPending || !r.ShouldWaitForDispatch());

                    for (int i = 0; i <= lastIndex; i++)
                    {
                        var request = this.NetworkRequests[i];
                        this.ConnectionProvider.GameService.Queue(request);

                        this.AwaitingResponses.Add(request);
                        request.MarkDispatched();
                    }

                    this.NetworkRequests.RemoveRange(0, lastIndex + 1);
                }
            }

            this.IsForceFlushPending = false;

            if (this.CheckForNewCMS)
            {
                // Handle seeing if game config changed

                var cmsManager = new CMSManager(this.ConnectionProvider.CMSService)
                    {
                        GetPlayerRegistrationDate = () => DeviceSettings.RegistrationTimestamp
                    };

                // The runner given to Init must be a PangolinCoroutineRunner, or this cast throws.
                // Config loaders are queued on App for later application; in the editor, the
                // server's versions are also recorded.
                var fetch = cmsManager.Fetch((PangolinCoroutineRunner)this.CoroutineRunner,
                    new ConfigHandleBase[] { GameConfigHandler.Instance, LangConfigHandler.Instance },
                    requireDownloadOnUpdateAvailable: false,
                    onCompleteCB: configLoader =>
                    {
                        if (Application.isEditor)
                        {
                            if (configLoader.ClientInfo.type == GameConfigHandler.Instance.Name)
                            {
                                App.Instance.FakeGameConfigVersionForServer = configLoader.ServerInfo.version;
                            }
                            else if (configLoader.ClientInfo.type == LangConfigHandler.Instance.Name)
                            {
                                App.Instance.FakeLangConfigVersionForServer = configLoader.ServerInfo.version;
                            }
                        }

                        App.Instance.PendingConfigLoaders.Enqueue(configLoader);
                    });

                // The fetch runs inline, so dispatching and the connection check pause until it
                // finishes.
                while (fetch.MoveNext())
                {
                    yield return fetch.Current;
                }

                this.CheckForNewCMS = false;
            }
        }
    }

    /// <summary>
    /// A null predicate removes everything. Matching requests are removed from both lists and their
    /// log files are deleted, so awaited responses for them are no longer tracked.
    /// </summary>
    public void ClearQueue(Predicate<IPersistedNetworkRequest> predicate = null)
    {
        this.NetworkRequests.RemoveAll(req =>
        {
            var removed = predicate == null || predicate(req);
            if (removed)
            {
                this.transactionLog.DiscardItem(req);
            }
            return removed;
        });

        this.AwaitingResponses.RemoveAll(req =>
        {
            var removed = predicate == null || predicate(req);
            if (removed)
            {
                this.transactionLog.DiscardItem(req);
            }
            return removed;
        });
    }
}
