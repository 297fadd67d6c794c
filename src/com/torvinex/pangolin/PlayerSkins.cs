/*
 * Tracks which skins a player profile has unlocked and which of those are still marked as new,
 * holding both as lists of skin ids that are turned into configs through GameConfigHandler when
 * read. Skins get added by direct UnlockSkin calls, by the vehicle-unlock handler that grants a
 * vehicle's default skin, and by the merge in PopulateFromTO of saved, auto-unlock and
 * vehicle-default skins. PopulateToTO writes back only skins the player owns outright, so
 * auto-unlock and vehicle-default skins are rebuilt on each load. A config change round-trips the
 * state through a fresh transfer object so those ids are merged again. Dispose detaches the two
 * listeners the constructor adds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CommonTypes;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;

namespace com.torvinex.pangolin
{
	public class PlayerSkins : System.IDisposable, IProfileComponent
	{
		public enum UnlockSkinResult
		{
			Success,
			Error_SkinAlreadyUnlocked,
			Error_InvalidSkin
		}

		private PlayerProfile profile;

		/// <summary>
		/// Ids in unlock order; the Contains check in UnlockSkin and the Distinct in PopulateFromTO
		/// keep out repeats.
		/// </summary>
		private List<string> unlockedSkinIds = new List<string>();
		/// <summary>
		/// Ids still to be shown as new. Only SetSeenSkins clears this list.
		/// </summary>
		private List<string> unlockedUnseenSkinIds = new List<string>();

		//................ Constructors ................//

		public PlayerSkins(PlayerProfile profile)
		{
			this.profile = profile;

			profile.Garage.OnVehicleUnlocked.AddListener(this.HandleVehicleUnlocked);
			GameConfigHandler.Instance.ConfigChanged += this.HandleGameConfigChanged;
		}

		/// <summary>
		/// Evaluated lazily on each read. An id with no config in the current data is skipped, so
		/// this can yield fewer items than the id list holds.
		/// </summary>
		public IEnumerable<SkinConfig> UnlockedSkins { get { return unlockedSkinIds.Select((string id) => GameConfigHandler.Instance.Data.GetSkinConfigById(id)).Where((SkinConfig s) => s != null); } }
		public IEnumerable<SkinConfig> UnseenSkins { get { return unlockedUnseenSkinIds.Select((string id) => GameConfigHandler.Instance.Data.GetSkinConfigById(id)).Where((SkinConfig s) => s != null); } }

		//................ Dispose ................//

		public void Dispose()
		{
			profile.Garage.OnVehicleUnlocked.RemoveListener(this.HandleVehicleUnlocked);
			GameConfigHandler.Instance.ConfigChanged -= this.HandleGameConfigChanged;
		}

		private void HandleVehicleUnlocked(VehicleTemplate vehicleTemplate)
		{
			// The default skin is not flagged as new. If it is already unlocked, the
			// Error_SkinAlreadyUnlocked result is ignored.
			UnlockSkin(vehicleTemplate.defaultSkin, false);
			profile.MarkDirty();
		}

		private void HandleGameConfigChanged()
		{
			UserProfileTO userProfile = new UserProfileTO { Vehicles = profile.AvailableVehicles.Select(v => new VehicleTO { Template = v }).ToArray() };

			// Writing out first strips the auto-unlock and vehicle-default ids, and reading back
			// re-derives them from the current config data.
			this.PopulateToTO(userProfile);
			this.PopulateFromTO(userProfile);
		}

		public List<LiverySlot> GetUnlockedLiveries()
		{
			// Example: unlocked skins with liveries 0b0101 and 0b0010 give a mask of 0b0111, which
			// yields the slots whose values are 0, 1 and 2.
			int mask = this.GetUnlockedLiveriesMask();
			LiverySlot[] values = (LiverySlot[])System.Enum.GetValues(typeof(LiverySlot));
			var result = new List<LiverySlot>();

			for (int i = 0; i < values.Length; i++)
			{
				LiverySlot value = values[i];

				// The enum value is used as a bit index, so a slot with value 2 tests bit 4.
				if ((mask & (1 << (int)value)) != 0)
				{
					result.Add(value);
				}
			}

			return result;
		}

		public int GetUnlockedLiveriesMask()
		{
			int liveries = 0;

			foreach (SkinConfig skin in UnlockedSkins)
			{
				liveries |= skin.liveries;
			}

			return liveries;
		}

		public UnlockSkinResult UnlockSkin(SkinConfig skin, bool showAsNew, OpTypes op = OpTypes.Real)
		{
			if (skin == null)
			{
				return UnlockSkinResult.Error_InvalidSkin;
			}

			// This check runs before the op check, so a non-Real op also reports an
			// already-unlocked skin.
			if (unlockedSkinIds.Contains(skin.id))
			{
				return UnlockSkinResult.Error_SkinAlreadyUnlocked;
			}

			// For any other op value the call only validates and returns Success, with no list
			// change and no event.
			if (op == OpTypes.Real)
			{
				unlockedSkinIds.Add(skin.id);
				if (showAsNew)
				{
					unlockedUnseenSkinIds.Add(skin.id);
				}

				profile.EventBus.Fire(new com.torvinex.pangolin.events.SkinUnlockedEvent { skinConfig = skin });
			}

			return UnlockSkinResult.Success;
		}

		public void PopulateFromTO(UserProfileTO userProfile)
		{
			// Merge skins the player has already unlocked
			// With skins that are auto unlocked by config
			// With skins that are unlocked by vehicle profiles
			this.unlockedSkinIds = userProfile.UnlockedSkins
				.Concat(
					GameConfigHandler.Instance.Data.SkinConfigs
						.Where(sc => sc.autoUnlock)
						.Select(sc => sc.id)
				)
				.Concat(
					PlayerSkins.GetVehicleUnlockedSkins(userProfile.Vehicles.Select(v => v.Template))
				)
				.Distinct()
				.ToList();

			// The unseen list is taken as saved and is not merged with the derived ids.
			this.unlockedUnseenSkinIds = userProfile.UnseenSkins.ToList();
		}

		public void PopulateToTO(UserProfileTO userProfile)
		{
			// Only populate unlocked skins the player owns
			// (i.e. it is NOT an automatically unlocked skin from vehicle profile or game config)
			userProfile.UnlockedSkins = unlockedSkinIds
				.Where((string id)	=>
				{
					SkinConfig skin = GameConfigHandler.Instance.Data.GetSkinConfigById(id);
					// Ids with no current config are left out of the saved data.
					return (skin != null) && !skin.autoUnlock;
				})
				.Except(PlayerSkins.GetVehicleUnlockedSkins(profile.AvailableVehicles))
				.ToArray();

			userProfile.UnseenSkins = this.unlockedUnseenSkinIds.ToArray();
		}

		private static IEnumerable<string> GetVehicleUnlockedSkins(IEnumerable<string> vehicleIds)
		{
			// Vehicle ids with no template, or with no default skin id, contribute nothing.
			return vehicleIds
				.Select((string v) => GameConfigHandler.Instance.Data.GetPlayerVehicleDatabaseById(v))
				.Where((VehicleTemplate pv) => pv != null)
				.Select((VehicleTemplate v) => v.defaultSkin_id)
				.Where((string s) => !string.IsNullOrEmpty(s));
		}

		//................ Public ................//

		public bool IsLiveryUnlocked(LiverySlot livery)
		{
			return GetFirstSkinForSlot(livery) != null;
		}

		public SkinConfig GetFirstSkinForSlot(LiverySlot livery)
		{
			// Returns the earliest unlocked skin, in unlock order, that covers the slot, or null
			// if none does.
			return UnlockedSkins.FirstOrDefault((s) => ((s.liveries & (1 << (int)livery)) != 0));
		}

		public bool IsSkinUnlocked(SkinConfig skin)
		{
			return (skin != null) && unlockedSkinIds.Contains(skin.id);
		}

		public void SetSeenSkins()
		{
			unlockedUnseenSkinIds.Clear();
			profile.MarkDirty();
		}
	}
}
