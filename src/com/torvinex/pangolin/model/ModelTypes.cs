using System;
using com.torvinex.pangolin.config;
using ProtoBuf;

namespace com.torvinex.pangolin.model
{
	public enum StatType
	{
		HighScore,
		Level,
		PremiumCurrencyAmount,
		SoftCurrency1Amount,
		SoftCurrency2Amount,
		SoftCurrency2MaxAmount,
		EventCurrency1Amount,
		PickupCurrency1Amount,
		PremiumCurrencySpent,
		SoftCurrency1Spent,
		SoftCurrency2Spent,
		EventsStarting,
		EventsActive,
		EventsEnding
	}

	/// <summary>
	/// The saved profile, locally and on the server. Arrays start empty because the serializer
	/// leaves an empty array out and then keeps the initial value.
	/// </summary>
	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class UserProfileTO
	{
		public string Name;
		public string LocalClide;
		public string ServerClide;
		public int LeagueTier;
		public bool LeagueBossKilled;
		public long LastSaveSecs;
		public Resource[] Resources = new Resource[0];
		public StatEntryTO[] Stats = new StatEntryTO[0];
		public StatEntryTO[] DayStats = new StatEntryTO[0];
		public string[] UnlockedSkins = new string[0];
		public string[] UnseenSkins = new string[0];
		public VehicleTO[] Vehicles = new VehicleTO[0];
		public string[] Buffs = new string[0];
		public EventEntryTO[] Events = new EventEntryTO[0];
		public string[] SeenTutorialPhases = new string[0];
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class StatEntryTO
	{
		public StatType Stat;
		public long Amount;
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class VehicleTO
	{
		public string Template;
	}

	/// <summary>
	/// An event's four times in Unix seconds, and how many of them have passed and been announced.
	/// </summary>
	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class EventEntryTO
	{
		public string EventId;
		public long ShowSecs;
		public long StartSecs;
		public long EndSecs;
		public long HideSecs;
		public int Phase;
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class LeagueRoomTO
	{
		public string Id;
		public LeagueEntryTO[] Entries = new LeagueEntryTO[0];
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class LeagueEntryTO
	{
		public PlayerInfoTO PlayerInfo;
		public long Score;
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class PlayerInfoTO
	{
		public string Name;
	}
}
