using System;
using System.IO;
using System.Linq;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;
using com.torvinex.pangolin.model;
using UnityEngine;

/// <summary>
/// Loads, saves and swaps the current profile. CurrentProfileBus outlives the swaps: each profile's
/// events reach it, and it announces every new profile with a LoadEvent.
/// </summary>
public class PlayerProfileUtil
{
    public readonly EventBus CurrentProfileBus = new EventBus();

    public PlayerProfile Profile { get; private set; }

    public static string ProfilePath
    {
        get { return Path.Combine(Application.persistentDataPath, "profile.bin"); }
    }

    public void LoadLocal()
    {
        if (File.Exists(ProfilePath))
        {
            this.SetProfile(raksha.ProtoInput.FromBytes<UserProfileTO>(File.ReadAllBytes(ProfilePath)));
        }
        else
        {
            this.CreateNewPlayerIfNeeded();
        }
    }

    /// <summary>
    /// Starts a new player from the config's new player when no profile is saved on this device.
    /// </summary>
    public void CreateNewPlayerIfNeeded()
    {
        if (File.Exists(ProfilePath))
        {
            return;
        }
        var newPlayer = GameConfigHandler.Instance.Data.NewPlayer;
        var to = new UserProfileTO
        {
            Name = newPlayer.Name,
            LocalClide = "local-" + Guid.NewGuid().ToString("N"),
            LeagueTier = newPlayer.LeagueTier,
            Resources = newPlayer.Resources,
            Vehicles = newPlayer.Vehicles.Select(v => new VehicleTO { Template = v }).ToArray()
        };
        DeviceSettings.RegistrationTimestamp = DateUtils.DateTimeToUnixSecs(DateTime.UtcNow);
        SaveProfile(to);
        this.SetProfile(to);
    }

    public void LoadFromNetwork(UserProfileTO to)
    {
        SaveProfile(to);
        this.SetProfile(to);
    }

    /// <summary>
    /// Saves the profile, attaches it to the command, and sends the command with all that waits.
    /// </summary>
    public void SaveAndSend(IPersistedNetworkRequest cmd)
    {
        var to = this.Profile.ToTO();
        SaveProfile(to);
        cmd.Profile = to;
        App.Instance.Network.EnqueueRequest(cmd);
        App.Instance.Network.ForceFlushAllPending();
    }

    /// <summary>
    /// Retires the current profile before a recovered one is saved over it.
    /// </summary>
    public void ReplaceProfileForRecovery()
    {
        this.Profile.Dispose();
    }

    public static void SaveProfile(UserProfileTO to)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllBytes(ProfilePath, raksha.ProtoOutput.ToBytes(to));
    }

    private void SetProfile(UserProfileTO to)
    {
        this.Profile?.Dispose();
        this.Profile = new PlayerProfile(to, this.CurrentProfileBus);
        this.CurrentProfileBus.Fire(new LoadEvent { profile = this.Profile });
    }
}
