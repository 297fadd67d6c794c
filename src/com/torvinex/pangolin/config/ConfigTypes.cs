/*
 * Declares the game config's data types, read from JSON, with Resource and ResourceType also
 * stored in the protobuf profile. Templates point at each other by *_id strings; ResolveReferences
 * fills the matching object fields from those ids once after loading. Every lookup is a linear
 * FirstOrDefault scan, so the first match wins on duplicate ids and an unknown id gives null.
 */
using System.Collections.Generic;
using System.Linq;
using CommonTypes;
using com.torvinex.pangolin.model;
using ProtoBuf;

namespace com.torvinex.pangolin.config
{
	/// <summary>
	/// NONE comes first, so default(ResourceType) is NONE; protobuf-net stores enums by number, so
	/// reordering members changes what saved profiles read back as.
	/// </summary>
	public enum ResourceType
	{
		NONE,
		Level,
		PremiumCurrency,
		SoftCurrency1,
		SoftCurrency2,
		MaxSoftCurrency2,
		EventCurrency1,
		PickupCurrency1
	}

	/// <summary>
	/// An amount of one resource: a cost or reward in the config, a balance in the saved profile.
	/// </summary>
	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class Resource
	{
		public ResourceType type;
		public int amount;
	}

	public class Version
	{
	}

	public class ResourceTemplate
	{
		public ResourceType type;
		public string name;
		public string icon;
		public string blurredIcon;
		/// <summary>
		/// -1 means no cap. Example: with cap 100, a balance of 90 plus 20 is clamped to 100 in
		/// PlayerResources.Apply unless ignoreCap is set.
		/// </summary>
		public int cap = -1;
	}

	public class SkinConfig
	{
		public string id;
		public int liveries;
		public bool autoUnlock;
	}

	public class VehicleTemplate
	{
		public string id;
		public string defaultSkin_id;
		/// <summary>
		/// Filled by ResolveReferences from defaultSkin_id; null when no skin has that id.
		/// </summary>
		public SkinConfig defaultSkin;
	}

	public class Tag
	{
		public string id;
		public string desc;
		public string icon;
	}

	/// <summary>
	/// A buff without a duration is permanent; BonusPercent applies to BonusResource.
	/// </summary>
	public class PlayerBuffTemplate
	{
		public string id;
		public ResourceType BonusResource;
		public int BonusPercent;
		public int KeyRechargeRateBonusPercent;
		/// <summary>
		/// 0 marks a permanent buff. Example: permanent buffs of 10 and 15 percent on SoftCurrency1
		/// sum to 25, so a reward of 200 gains 200 * 25 / 100 = 50.
		/// </summary>
		public long DurationSeconds;
		public string Tag_id;
		public Tag Tag;
	}

	public class ShopItemTemplate
	{
		public string id;
		public Resource Cost;
	}

	public class LeagueRoomTemplate
	{
		public string id;
		public int Tier;
	}

	public class TutorialPhaseTemplate
	{
		public string id;
		public string Prefab;
	}

	public class OnboardingFlowTemplate
	{
		public string id;
		public TutorialPhaseTemplate[] Phases;
	}

	public class StatCondition
	{
		public StatType Stat;
		public StatScopeType Scope;
		public EqualityType Test;
		public long Amount;
	}

	public class SystemConfig
	{
		public string CCSEmailAddress;
	}

	public class GlobalConfig
	{
		public Resource RewardForRating;
		public string AndroidRatingURL;
		public int MaxPlayersPerRoom;
		public int RewardLevelScalingPercent;
		public string TimedBoostBuffTag_id;
		public Tag TimedBoostBuffTag;
		public string OnboardingFlow_id;
		public OnboardingFlowTemplate OnboardingFlow;
		public int ProfileSendIntervalSecs;
	}

	public class NewPlayerTemplate
	{
		public string Name;
		public int LeagueTier;
		public Resource[] Resources;
		public string[] Vehicles;
	}

	public class GameConfigData
	{
		public SystemConfig SystemConfig;
		public GlobalConfig GlobalConfig;
		public NewPlayerTemplate NewPlayer;
		public List<ResourceTemplate> Resources;
		public List<SkinConfig> SkinConfigs;
		public List<VehicleTemplate> Vehicles;
		public List<Tag> Tags;
		public List<PlayerBuffTemplate> Buffs;
		public List<ShopItemTemplate> ShopItems;
		public List<LeagueRoomTemplate> LeagueRooms;
		public List<OnboardingFlowTemplate> OnboardingFlows;

		/// <summary>
		/// Points each id reference at the object it names, so both hold the same instance.
		/// </summary>
		public void ResolveReferences()
		{
			// Each lookup scans its list, so resolution costs vehicles × skins plus buffs × tags
			// comparisons.
			foreach (var vehicle in Vehicles)
			{
				vehicle.defaultSkin = GetSkinConfigById(vehicle.defaultSkin_id);
			}
			foreach (var buff in Buffs)
			{
				buff.Tag = GetTagById(buff.Tag_id);
			}
			GlobalConfig.TimedBoostBuffTag = GetTagById(GlobalConfig.TimedBoostBuffTag_id);
			// Like the tag above, this is null when no flow has the id.
			GlobalConfig.OnboardingFlow = OnboardingFlows.FirstOrDefault(f => f.id == GlobalConfig.OnboardingFlow_id);
		}

		public SkinConfig GetSkinConfigById(string id) => SkinConfigs.FirstOrDefault(s => s.id == id);

		public VehicleTemplate GetPlayerVehicleDatabaseById(string id) => Vehicles.FirstOrDefault(v => v.id == id);

		public Tag GetTagById(string id) => Tags.FirstOrDefault(t => t.id == id);

		public PlayerBuffTemplate GetBuffById(string id) => Buffs.FirstOrDefault(b => b.id == id);

		public ResourceTemplate GetResource(ResourceType type) => Resources.FirstOrDefault(r => r.type == type);
	}
}
