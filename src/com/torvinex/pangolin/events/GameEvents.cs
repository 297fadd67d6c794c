using CommonTypes;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;

namespace com.torvinex.pangolin.events
{
	public class StatUpdate
	{
		public StatType StatType;
		public StatScopeType TrackingScope;
		public long NewAmount;
		public long OldAmount;
	}

	public class SkinUnlockedEvent
	{
		public SkinConfig skinConfig;
	}

	/// <summary>
	/// Fired on the current profile bus when a profile replaces the one before it.
	/// </summary>
	public class LoadEvent
	{
		public PlayerProfile profile;
	}

	public class BuffsChangedEvent
	{
	}

	/// <summary>
	/// Fired when a reward lands on its counter, so the counter shows what was added.
	/// </summary>
	public class UpdateUICurrencyEvent
	{
		public ResourceType resourceType;
		public int delta;
		public int bonusDelta;
	}

	public class ServerRewardClaimStartEvent
	{
		public string[] Rewards;
		public bool UserInitiated;
	}
}
