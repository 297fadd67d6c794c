/*
 * Keeps numeric player stats per scope (Global, Day, Session, Event) and boolean mission tags, and
 * checks stat conditions against the stored values. Set and Add write into every active scope, so
 * a scope only counts from the moment it was added, and removing a scope discards its values.
 * After InitListeners is called, resource and event callbacks turn profile changes into Set and
 * Add calls. Each changed value raises a StatUpdate on the profile event bus, and any change marks
 * the profile dirty. Only Global and Day values are saved, and Day values are reloaded only when
 * the last save falls on the same UTC day.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using CommonTypes;
using com.torvinex.pangolin.model;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.events;

namespace com.torvinex.pangolin
{
	public class PlayerStats: System.IDisposable, IProfileComponent
	{
		/// <summary>
		/// The comparers compare and hash each enum by its integer value for the dictionaries
		/// below.
		/// </summary>
		public class StatTypeComparer: IEqualityComparer<StatType>
		{
			public static readonly StatTypeComparer Instance = new StatTypeComparer();
			public bool Equals(StatType x, StatType y) => x == y;
			public int GetHashCode(StatType obj) => (int) obj;
		}
		
		public class StatScopeTypeComparer: IEqualityComparer<StatScopeType>
		{
			public static readonly StatScopeTypeComparer Instance = new StatScopeTypeComparer();
			public bool Equals(StatScopeType x, StatScopeType y) => x == y;
			public int GetHashCode(StatScopeType obj) => (int) obj;
		}

		public class MissionTagTypeComparer : IEqualityComparer<MissionTagType>
		{
			public static readonly MissionTagTypeComparer Instance = new MissionTagTypeComparer();
			public bool Equals(MissionTagType x, MissionTagType y) => x == y;
			public int GetHashCode(MissionTagType obj) => (int)obj;
		}
		
		public enum TestTypes {And, Or}
		
		public readonly PlayerProfile Profile;
		
		/// <summary>
		/// Maps a stat to its value in each scope. A stat or scope with no entry reads as 0 through
		/// Get.
		/// </summary>
		[NotNull]
		private Dictionary<StatType, Dictionary<StatScopeType,long>> StatStore = new Dictionary<StatType, Dictionary<StatScopeType, long>>(StatTypeComparer.Instance);

		/// <summary>
		/// Scopes that each Set writes to, in the order they were added. AddScope keeps out
		/// duplicates.
		/// </summary>
		[NotNull]
		private List<StatScopeType> ActiveScopes = new List<StatScopeType>();
		
		/// <summary>
		/// An absent tag counts the same as a tag set to false.
		/// </summary>
		[NotNull]
		private Dictionary<MissionTagType, bool> ActiveTags = new Dictionary<MissionTagType, bool>(MissionTagTypeComparer.Instance);

		//generic game events
		public readonly Command<StatScopeType> ScopeAdded = new Command<StatScopeType>();
		public readonly Command<StatScopeType> ScopeRemoved = new Command<StatScopeType>();
		
		public PlayerStats(PlayerProfile profile)
		{
			Profile = profile;
			
			// Event is not added here; it becomes active only when an event starts.
			this.AddScope(StatScopeType.Global);
			this.AddScope(StatScopeType.Day);
			this.AddScope(StatScopeType.Session);
		}
		
		public bool CheckCondition([NotNull] StatCondition condition)
		{
			long stat = this.Get(condition.Stat, condition.Scope);
			switch (condition.Test)
			{
				case EqualityType.EqualTo: return (stat == condition.Amount);
				case EqualityType.LessThan: return (stat < condition.Amount);
				case EqualityType.GreaterThan: return (stat > condition.Amount);
				case EqualityType.LessThanOrEqual: return (stat <= condition.Amount);
				case EqualityType.GreaterThanOrEqual: return (stat >= condition.Amount);
				case EqualityType.NotEqual: return (stat != condition.Amount);
			}
			// A test value that is not listed fails the condition.
			return false;
		}
		
		public bool CheckConditions([NotNull] StatCondition[] conditions, TestTypes testTypes = TestTypes.And)
		{
			// And starts true and Or starts false, so an empty array gives true for And and false
			// for Or. Every condition is evaluated, with no short-circuit.
			bool ok = (testTypes == TestTypes.And);
			for(int i = 0; i < conditions.Length; i ++)
			{
				if(testTypes == TestTypes.And)
					ok &= this.CheckCondition(conditions[i]);
				else
					ok |= this.CheckCondition(conditions[i]);
			}
			return ok;
		}
		
		public void Dispose()
		{
		}
		
		/// <summary>
		/// The constructor does not call this. Until it runs, resource and event changes are not
		/// recorded.
		/// </summary>
		public void InitListeners()
		{
			Profile.Resources.OnResourceSet.AddListener(this.onResourceSet);
			Profile.Resources.OnResourceAdded.AddListener(this.onResourceAdded);

			Profile.Events.OnEventShown.AddListener(this.onEventShown);
			Profile.Events.OnEventStarted.AddListener(this.onEventStarted);
			Profile.Events.OnEventFinished.AddListener(this.onEventFinished);
			Profile.Events.OnEventHidden.AddListener(this.onEventHidden);
		}

		private void onEventShown(EventEntryTO obj)
		{
			// The three flags mark the event phase, and at most one of them is 1 at a time.
			this.Set(StatType.EventsStarting, 1);
			this.Set(StatType.EventsActive, 0);
			this.Set(StatType.EventsEnding, 0);
		}

		private void onEventStarted(EventEntryTO eventEntry)
		{
			this.Set(StatType.EventsStarting, 0);
			this.Set(StatType.EventsActive, 1);
			this.Set(StatType.EventsEnding, 0);

			// Removing and then re-adding the scope clears the Event values, so each started event
			// counts from zero.
			this.RemoveScope(StatScopeType.Event);
			this.AddScope(StatScopeType.Event);
		}

		private void onEventFinished(EventEntryTO eventEntry)
		{
			this.Set(StatType.EventsStarting, 0);
			this.Set(StatType.EventsActive, 0);
			this.Set(StatType.EventsEnding, 1);

			// Event-scope values are discarded when the event finishes.
			this.RemoveScope(StatScopeType.Event);
		}

		private void onEventHidden(EventEntryTO obj)
		{
			this.Set(StatType.EventsStarting, 0);
			this.Set(StatType.EventsActive, 0);
			this.Set(StatType.EventsEnding, 0);
		}

		private void onResourceAdded(ResourceType resource, int amount)
		{
			// Only decreases count as spending. For example, -50 PremiumCurrency adds 50 to
			// PremiumCurrencySpent. Other resources are ignored.
			if(amount < 0)
			{
				switch(resource)
				{
					case ResourceType.PremiumCurrency: this.Add(StatType.PremiumCurrencySpent, -amount); break;
					case ResourceType.SoftCurrency1: this.Add(StatType.SoftCurrency1Spent, -amount); break;
					case ResourceType.SoftCurrency2: this.Add(StatType.SoftCurrency2Spent, -amount); break;
				}
			}
		}
		
		private void onResourceSet(ResourceType resource, int value)
		{
			// Resources not listed here are not tracked.
			switch(resource)
			{
				case ResourceType.Level						: this.Set(StatType.Level, value); break;
				case ResourceType.PremiumCurrency			: this.Set(StatType.PremiumCurrencyAmount, value); break;
				case ResourceType.SoftCurrency1				: this.Set(StatType.SoftCurrency1Amount, value); break;
				case ResourceType.SoftCurrency2				: this.Set(StatType.SoftCurrency2Amount, value); break;
				case ResourceType.MaxSoftCurrency2			: this.Set(StatType.SoftCurrency2MaxAmount, value); break;
				case ResourceType.EventCurrency1			: this.Set(StatType.EventCurrency1Amount, value); break;
				case ResourceType.PickupCurrency1			: this.Set(StatType.PickupCurrency1Amount, value); break;
			}
		}
		
		public void SetTag(MissionTagType tag, bool value)
		{
			// NotInit is never stored.
			if (tag == MissionTagType.NotInit)
				return;
			ActiveTags[tag] = value;
		}

		public void AddTag(MissionTagType tag)
		{
			if (tag == MissionTagType.NotInit)
				return;
			ActiveTags[tag] = true;
		}

		public void RemoveTag(MissionTagType tag)
		{
			if (tag == MissionTagType.NotInit)
				return;
			ActiveTags[tag] = false;
		}

		public bool IsTagActive(MissionTagType tag)
		{
			bool value;
			return ActiveTags.TryGetValue(tag, out value) && value;
		}

		public void ClearTags()
		{
			ActiveTags.Clear();
		}

		public void AddScope(StatScopeType scope)
		{
			// A repeat add is ignored and fires no ScopeAdded.
			if(ActiveScopes.Contains(scope))
				return; //already added
				
			ActiveScopes.Add(scope);
			ScopeAdded.Fire(scope);
		}
		
		public void RemoveScope(StatScopeType scope)
		{
			if(!ActiveScopes.Contains(scope))
				return; //already removed
			
			// Values are cleared before the scope is removed and ScopeRemoved fires, so listeners
			// see the scope already emptied.
			this.Reset(scope);
			
			ActiveScopes.Remove(scope);
			ScopeRemoved.Fire(scope);
		}
		
		public void Add(StatType stat, long amount, Predicate<long> predicate = null)
		{
			this.Set(stat, amount, predicate, true);
		}
		
		public void Set(StatType stat, long amount, Predicate<long> predicate = null, bool additive = false)
		{
			// The first write to a stat creates its map with Global set to 0. Other scopes start
			// absent.
			if (!StatStore.ContainsKey(stat)) 
			{
				StatStore[stat] = new Dictionary<StatScopeType, long>(StatScopeTypeComparer.Instance);
				StatStore[stat][StatScopeType.Global] = 0L;
			}
			
			bool anyChanged = false;
			for(int i = 0; i < ActiveScopes.Count; i ++)
			{
				StatScopeType scope = ActiveScopes[i];
				long scopedAmount = 0;
				long newAmount = amount;
				// The predicate gets the current value for the scope (0 if absent). A scope that
				// fails it is skipped, and the other scopes are still written.
				if((predicate != null) && !predicate(this.Get(stat, scope)))
					continue;
				
				// Example: Add(stat, 5) with Global at 10 stores 15 and reports Old 10, New 15. A
				// Session scope with no entry stores 5 with Old 0.
				if(StatStore[stat].TryGetValue(scope, out scopedAmount) && additive)
				{
					newAmount += scopedAmount;
				}
				StatStore[stat][scope] = newAmount;
					
				// An event fires only on a real change. Storing 0 into an absent scope records the
				// value silently.
				if(newAmount != scopedAmount)
				{
					anyChanged = true;
					Profile.EventBus.Fire(new StatUpdate
						{ 
						StatType = stat
						,TrackingScope = scope
						,NewAmount = newAmount
						,OldAmount = scopedAmount 
					});
				}
			}
			
			if(anyChanged)
				Profile.MarkDirty(false, stat == StatType.HighScore);
		}
		
		public long Get(StatType stat, StatScopeType scope = StatScopeType.Global)
		{
			long amount;
			Dictionary<StatScopeType, long> scopeAmounts;
			if(StatStore.TryGetValue(stat, out scopeAmounts) && scopeAmounts.TryGetValue(scope, out amount))
			{
				return amount;
			}
			else return 0L;
		}
		
		public void Reset()
		{
			StatStore.Clear();
		}
		
		public void Reset(StatType stat)
		{
			StatStore.Remove(stat);
		}
		
		public void Reset(StatScopeType scope)
		{
			// Only the inner maps are changed, so enumerating the outer keys stays valid.
			foreach (var stat in StatStore.Keys)
			{
				StatStore[stat].Remove(scope);	
			}
		}
		
		public void Reset(StatType stat, StatScopeType scope)
		{
			// Throws if the stat has never been stored, because the indexer requires the key.
			StatStore[stat].Remove(scope);
		}

		public void PopulateFromTO(UserProfileTO profile)
		{
			// Clears everything, including Session and Event values, before loading.
			this.Reset();
			foreach(StatEntryTO entry in profile.Stats)
			{
				if(!StatStore.ContainsKey(entry.Stat))
				{
					StatStore.Add(entry.Stat, new Dictionary<StatScopeType, long>(StatScopeTypeComparer.Instance));
				}
				// Each stat may appear only once in Stats, since Add throws on a repeated key.
				StatStore[entry.Stat].Add(StatScopeType.Global, entry.Amount);
			}
			
			// Both times are turned into whole UTC days since the Unix epoch, so any two times
			// within the same UTC day match.
			int numSaveDays = DateUtils.DateTimeToUnixDays(DateTime.UtcNow);
			int numLastSaveDays = DateUtils.DateTimeToUnixDays(DateUtils.UnixSecondsToDateTime(profile.LastSaveSecs));
			if(numSaveDays == numLastSaveDays) //only load day stats if last save time was within the same day
			{
				foreach(StatEntryTO entry in profile.DayStats)
				{
					if(!StatStore.ContainsKey(entry.Stat))
					{
						StatStore.Add(entry.Stat, new Dictionary<StatScopeType, long>(StatScopeTypeComparer.Instance));
					}
					StatStore[entry.Stat].Add(StatScopeType.Day, entry.Amount);
				}
			}
		}
		
		public void PopulateToTO(UserProfileTO profile)
		{
			List<StatEntryTO> stats = new List<StatEntryTO>();
			List<StatEntryTO> statsDay = new List<StatEntryTO>();
			// Stats that have neither a Global nor a Day value are omitted. Session and Event
			// values are never saved.
			foreach(KeyValuePair<StatType, Dictionary<StatScopeType, long>> item in StatStore)
			{
				long amount;
				if(item.Value.TryGetValue(StatScopeType.Global, out amount))
				{
					stats.Add(new StatEntryTO{Stat = item.Key, Amount = amount});
				}
				if(item.Value.TryGetValue(StatScopeType.Day, out amount))
				{
					statsDay.Add(new StatEntryTO{Stat = item.Key, Amount = amount});
				}
			}
			
			profile.Stats = stats.ToArray();
			profile.DayStats = statsDay.ToArray();
		}

	}
}
