using System;
using System.Collections.Generic;
using System.Linq;
using com.torvinex.pangolin;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using UnityEngine;

/// <summary>
/// The player's state in play. It is built from a saved UserProfileTO and saved back into one
/// through each of its parts.
/// </summary>
public class PlayerProfile : IDisposable
{
    public string Name;
    public string LocalClide;
    public string ServerClide;
    public int LeagueTier;
    public bool LeagueBossKilled;
    public readonly List<string> AvailableVehicles;
    public readonly List<string> SeenTutorialPhases;

    public readonly EventBus EventBus;
    public readonly PlayerResources Resources;
    public readonly PlayerBuffs Buffs;
    public readonly PlayerGarage Garage;
    public readonly PlayerEvents Events;
    public readonly PlayerShop Shop = new PlayerShop();
    public readonly PlayerStats Stats;
    public readonly PlayerSkins Skins;

    private readonly IProfileComponent[] components;

    // A replaced profile no longer saves, so it cannot overwrite the one that replaced it.
    private bool disposed;

    public PlayerProfile(UserProfileTO to, EventBus currentProfileBus)
    {
        this.Name = to.Name;
        this.LocalClide = to.LocalClide;
        this.ServerClide = to.ServerClide;
        this.LeagueTier = to.LeagueTier;
        this.LeagueBossKilled = to.LeagueBossKilled;
        this.AvailableVehicles = to.Vehicles.Select(v => v.Template).ToList();
        this.SeenTutorialPhases = to.SeenTutorialPhases.ToList();

        this.EventBus = new EventBus(currentProfileBus);
        this.Resources = new PlayerResources(this);
        this.Buffs = new PlayerBuffs(this);
        this.Garage = new PlayerGarage(this);
        this.Events = new PlayerEvents(this);
        this.Stats = new PlayerStats(this);
        this.Skins = new PlayerSkins(this);

        this.components = new IProfileComponent[] { this.Resources, this.Buffs, this.Events, this.Stats, this.Skins };
        foreach (var component in this.components)
        {
            component.PopulateFromTO(to);
        }
        this.Stats.InitListeners();
    }

    public string GetServerOrLocalClide()
    {
        return string.IsNullOrEmpty(this.ServerClide) ? this.LocalClide : this.ServerClide;
    }

    /// <param name="fireEvents">Tells the stats and other listeners of the add and the new total.</param>
    /// <param name="fireChanged">Tells the counters now; false leaves that to the reward's landing.</param>
    /// <param name="ignoreCap">Lets the total go past the resource's cap.</param>
    public void ApplyResource(ResourceType type, int amount, bool fireEvents = true, bool fireChanged = true, bool ignoreCap = false)
    {
        this.Resources.Apply(type, amount, fireEvents, fireChanged, ignoreCap);
    }

    public void MarkDirty()
    {
        this.MarkDirty(false, false);
    }

    /// <summary>
    /// Saves the profile now.
    /// </summary>
    /// <param name="flushNow">Also sends every queued request now.</param>
    /// <param name="sendSoon">Makes the profile look overdue for sending, as after a new high score.</param>
    public void MarkDirty(bool flushNow, bool sendSoon)
    {
        if (this.disposed)
        {
            return;
        }
        PlayerProfileUtil.SaveProfile(this.ToTO());

        var network = App.Instance?.Network;
        if (flushNow)
        {
            network?.ForceFlushAllPending();
        }
        if (sendSoon)
        {
            network?.MarkProfileForInstantSend();
        }
    }

    public UserProfileTO ToTO()
    {
        var to = new UserProfileTO
        {
            Name = this.Name,
            LocalClide = this.LocalClide,
            ServerClide = this.ServerClide,
            LeagueTier = this.LeagueTier,
            LeagueBossKilled = this.LeagueBossKilled,
            // Stamped here, not on save, so a profile received from the server keeps its own day.
            LastSaveSecs = DateUtils.DateTimeToUnixSecs(DateTime.UtcNow),
            Vehicles = this.AvailableVehicles.Select(v => new VehicleTO { Template = v }).ToArray(),
            SeenTutorialPhases = this.SeenTutorialPhases.ToArray()
        };
        foreach (var component in this.components)
        {
            component.PopulateToTO(to);
        }
        return to;
    }

    /// <summary>
    /// Runs the reward's flight; yield on it to wait until it has landed.
    /// </summary>
    public Coroutine ProcessReward(RewardEffects effects, RewardEffects.RewardEffectParameters parameters)
    {
        return effects.AddResource(parameters);
    }

    /// <summary>
    /// Brings the time-driven parts up to now before something relies on them.
    /// </summary>
    public void CheckCounters(string reason)
    {
        this.Events.Update();
    }

    public void Dispose()
    {
        this.disposed = true;
        this.Stats.Dispose();
        this.Skins.Dispose();
    }
}
