using System;
using System.Collections.Generic;
using System.Linq;
using CommonTypes;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;
using com.torvinex.pangolin.model;
using UnityEngine.Events;

namespace com.torvinex.pangolin
{
	/// <summary>
	/// A part of the profile that saves itself into, and restores itself from, the saved profile.
	/// </summary>
	public interface IProfileComponent
	{
		void PopulateFromTO(UserProfileTO userProfile);

		void PopulateToTO(UserProfileTO userProfile);
	}

	/// <summary>
	/// Resource balances. Changed tells the counters; it fires on a change, or for a change held
	/// back from the counters, when its reward lands (UpdateUICurrencyEvent).
	/// </summary>
	public class PlayerResources : IProfileComponent
	{
		private readonly Dictionary<ResourceType, int> amounts = new Dictionary<ResourceType, int>();

		public Command<ResourceType, int, int> Changed = new Command<ResourceType, int, int>();
		public readonly UnityEvent<ResourceType, int> OnResourceSet = new UnityEvent<ResourceType, int>();
		public readonly UnityEvent<ResourceType, int> OnResourceAdded = new UnityEvent<ResourceType, int>();

		public PlayerResources(PlayerProfile profile)
		{
			profile.EventBus.AddListener<UpdateUICurrencyEvent>(e => this.Changed.Fire(e.resourceType, this.Get(e.resourceType), e.delta));
		}

		public int Get(ResourceType type)
		{
			return amounts.TryGetValue(type, out var amount) ? amount : 0;
		}

		public int GetCap(ResourceType type)
		{
			return GameConfigHandler.Instance.Data.GetResource(type)?.cap ?? -1;
		}

		public void Apply(ResourceType type, int amount, bool fireEvents, bool fireChanged, bool ignoreCap)
		{
			var total = Math.Max(0, this.Get(type) + amount);
			var cap = this.GetCap(type);
			if (!ignoreCap && cap != -1)
			{
				total = Math.Min(total, cap);
			}
			amounts[type] = total;

			if (fireEvents)
			{
				this.OnResourceAdded.Invoke(type, amount);
				this.OnResourceSet.Invoke(type, total);
			}
			if (fireChanged)
			{
				this.Changed.Fire(type, total, amount);
			}
		}

		public void PopulateFromTO(UserProfileTO userProfile)
		{
			foreach (var resource in userProfile.Resources)
			{
				amounts[resource.type] = resource.amount;
			}
		}

		public void PopulateToTO(UserProfileTO userProfile)
		{
			userProfile.Resources = amounts.Select(a => new Resource { type = a.Key, amount = a.Value }).ToArray();
		}
	}

	public class PlayerBuffs : IProfileComponent
	{
		private readonly PlayerProfile profile;
		private List<string> buffIds = new List<string>();

		public PlayerBuffs(PlayerProfile profile)
		{
			this.profile = profile;
		}

		public void AddBuff(PlayerBuffTemplate buff)
		{
			buffIds.Add(buff.id);
			profile.EventBus.Fire(new BuffsChangedEvent());
			profile.MarkDirty();
		}

		/// <summary>
		/// The summed bonus of the permanent buffs, those without a duration, on the resource.
		/// </summary>
		public int GetPermanentBonusForResource(ResourceType type)
		{
			return buffIds.Select(GameConfigHandler.Instance.Data.GetBuffById)
				.Where(b => b != null && b.DurationSeconds == 0 && b.BonusResource == type)
				.Sum(b => b.BonusPercent);
		}

		public int GetPermanentBonusResourceAmount(ResourceType type, int amount)
		{
			return amount * this.GetPermanentBonusForResource(type) / 100;
		}

		public void PopulateFromTO(UserProfileTO userProfile)
		{
			buffIds = userProfile.Buffs.ToList();
		}

		public void PopulateToTO(UserProfileTO userProfile)
		{
			userProfile.Buffs = buffIds.ToArray();
		}
	}

	public class PlayerGarage
	{
		private readonly PlayerProfile profile;

		public readonly UnityEvent<VehicleTemplate> OnVehicleUnlocked = new UnityEvent<VehicleTemplate>();

		public PlayerGarage(PlayerProfile profile)
		{
			this.profile = profile;
		}

		public void UnlockVehicle(VehicleTemplate vehicle)
		{
			if (!profile.AvailableVehicles.Contains(vehicle.id))
			{
				profile.AvailableVehicles.Add(vehicle.id);
				this.OnVehicleUnlocked.Invoke(vehicle);
			}
		}
	}

	/// <summary>
	/// The player's timed events: as each entry's show, start, end and hide times pass, the matching
	/// event fires once, in that order, and the entry remembers how far it got.
	/// </summary>
	public class PlayerEvents : IProfileComponent
	{
		private readonly PlayerProfile profile;

		public List<EventEntryTO> Entries = new List<EventEntryTO>();
		public readonly UnityEvent<EventEntryTO> OnEventShown = new UnityEvent<EventEntryTO>();
		public readonly UnityEvent<EventEntryTO> OnEventStarted = new UnityEvent<EventEntryTO>();
		public readonly UnityEvent<EventEntryTO> OnEventFinished = new UnityEvent<EventEntryTO>();
		public readonly UnityEvent<EventEntryTO> OnEventHidden = new UnityEvent<EventEntryTO>();

		public PlayerEvents(PlayerProfile profile)
		{
			this.profile = profile;
		}

		public void Update()
		{
			var now = DateUtils.DateTimeToUnixSecs(DateTime.UtcNow);
			var changed = false;
			foreach (var entry in Entries)
			{
				var times = new[] { entry.ShowSecs, entry.StartSecs, entry.EndSecs, entry.HideSecs };
				var events = new[] { OnEventShown, OnEventStarted, OnEventFinished, OnEventHidden };
				for (; entry.Phase < times.Length && now >= times[entry.Phase]; entry.Phase++)
				{
					events[entry.Phase].Invoke(entry);
					changed = true;
				}
			}
			if (changed)
			{
				profile.MarkDirty();
			}
		}

		public void PopulateFromTO(UserProfileTO userProfile)
		{
			Entries = userProfile.Events.ToList();
			// The Event scope is not saved, so a running event's start fires again on the next update.
			Entries.Where(e => e.Phase == 2).ToList().ForEach(e => e.Phase = 1);
		}

		public void PopulateToTO(UserProfileTO userProfile)
		{
			userProfile.Events = Entries.ToArray();
		}
	}

	public class PlayerShop
	{
		public IEnumerable<ShopItemTemplate> GetActiveShopItems()
		{
			return GameConfigHandler.Instance.Data.ShopItems;
		}
	}
}
