/*
 * Defines the RPC commands the game sends to its server, each naming a server Method, the Args
 * sent with it and, where a reply matters, an OnResponse that decodes it. Persisted commands keep
 * all their state in a Data object derived from BaseCommsPersistence, and Args, IsValid and the
 * constructors read or fill that object. Each persistence subtype is listed through ProtoInclude,
 * so a logged command read back as the base type returns the right subtype for Load to cast.
 * Decoded replies are passed to App.Instance.Network.
 */
using System;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using ProtoBuf;

namespace com.torvinex.pangolin.commands
{
	/// <summary>
	/// The first call after login: the server's profile for this account, and whether to apply it.
	/// </summary>
	public class SyncRpcCommand : RpcCommand
	{
		public override string Method { get { return "Sync"; } }

		protected override void OnResponse(object response)
		{
			// The reply is an object array: the profile bytes, which may be null, at index 0 and
			// two booleans at 1 and 2 that go unchanged to RecievedPlayerProfile.
			var values = (object[])response;
			var profileBytes = (byte[])values[0];
			// Null bytes give a null profile rather than an attempt to deserialize nothing.
			var profile = profileBytes == null ? null : raksha.ProtoInput.FromBytes<UserProfileTO>(profileBytes);
			App.Instance.Network.RecievedPlayerProfile(profile, (bool)values[1], (bool)values[2]);
			// Completion is reported only after the profile has been handed over.
			App.Instance.Network.SyncCommandCompleted();
		}
	}

	public class CompleteRestoreAuditCommand : RpcCommand
	{
		public override string Method { get { return "CompleteRestoreAudit"; } }
	}

	public class StartEventResp
	{
		public string EventId;
		public bool Started;
	}

	public class StartEventCommand : RpcCommand
	{
		private readonly string eventId;
		private readonly Action<StartEventResp> responseHandler;

		public StartEventCommand(string eventId, Action<StartEventResp> responseHandler)
		{
			this.eventId = eventId;
			this.responseHandler = responseHandler;
		}

		public override string Method { get { return "StartEvent"; } }

		public override object[] Args { get { return new object[] { this.eventId }; } }

		protected override void OnResponse(object response)
		{
			// The event id comes from this command, not from the reply; a reply that is not a bool
			// throws InvalidCastException.
			this.responseHandler(new StartEventResp { EventId = this.eventId, Started = (bool)response });
		}
	}

	public class RecoverLoginCommand : RpcCommand
	{
		private readonly string recoveryCode;
		private readonly bool claim;

		/// <param name="claim">True uses the code up, so it cannot recover the account again.</param>
		public RecoverLoginCommand(string recoveryCode, bool claim)
		{
			this.recoveryCode = recoveryCode;
			this.claim = claim;
		}

		/// <summary>
		/// Stays null until a reply arrives.
		/// </summary>
		public string RecoveredCinta { get; private set; }

		public override string Method { get { return "RecoverLogin"; } }

		public override object[] Args { get { return new object[] { this.recoveryCode, this.claim }; } }

		protected override void OnResponse(object response)
		{
			this.RecoveredCinta = (string)response;
		}
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class UpdateLeagueRoomPersistence : BaseCommsPersistence
	{
		public string roomId;
		public bool promote;
	}

	public class UpdateLeagueRoomRpcCommand : PersistedRpcCommand<UpdateLeagueRoomPersistence>
	{
		/// <summary>
		/// Leaves Data with a null roomId, so IsValid is false until Load replaces Data.
		/// </summary>
		public UpdateLeagueRoomRpcCommand()
		{
		}

		/// <summary>
		/// A null room throws NullReferenceException here.
		/// </summary>
		public UpdateLeagueRoomRpcCommand(LeagueRoomTemplate room, bool promote = false)
		{
			this.Data.roomId = room.id;
			this.Data.promote = promote;
		}

		public override string Method { get { return "UpdateLeagueRoom"; } }

		public override object[] Args { get { return new object[] { this.Data.roomId, this.Data.promote }; } }

		public override bool IsValid()
		{
			return !string.IsNullOrEmpty(this.Data.roomId);
		}

		/// <summary>
		/// Only the newest request for a room needs sending.
		/// </summary>
		public override NetworkRequestSupercedability IsSupercededBy(IPersistedNetworkRequest newer)
		{
			// Example: an older request for room "a" against a newer one for "a" gives Supercedes;
			// against a newer one for "b", or any other command type, it gives DoesNotSupercede.
			return newer is UpdateLeagueRoomRpcCommand room && room.Data.roomId == this.Data.roomId
				? NetworkRequestSupercedability.Supercedes
				: NetworkRequestSupercedability.DoesNotSupercede;
		}

		protected override void OnResponse(object response)
		{
			// A null reply leaves the league data untouched; otherwise the bytes are decoded as a
			// LeagueRoomTO.
			if (response != null)
			{
				App.Instance.Network.RecievedLeagueRoom(raksha.ProtoInput.FromBytes<LeagueRoomTO>((byte[])response));
			}
		}
	}

	/// <summary>
	/// Complete is nested under Start, and Load casts to its own type, so
	/// CompleteEventMissionPersistence must stay a distinct subtype even with no fields of its own:
	/// read back as a Start object, a complete command's Load would throw InvalidCastException.
	/// </summary>
	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	[ProtoInclude(100, typeof(CompleteEventMissionPersistence))]
	public class StartEventMissionPersistence : BaseCommsPersistence
	{
		public string eventId;
		public string missionId;
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class CompleteEventMissionPersistence : StartEventMissionPersistence
	{
	}

	/// <summary>
	/// The constraint lets both mission commands share the id fields, Args and the validity check.
	/// </summary>
	public abstract class EventMissionRpcCommand<TPersistence> : PersistedRpcCommand<TPersistence>
		where TPersistence : StartEventMissionPersistence, new()
	{
		protected EventMissionRpcCommand()
		{
		}

		protected EventMissionRpcCommand(string eventId, string missionId)
		{
			this.Data.eventId = eventId;
			this.Data.missionId = missionId;
		}

		public override object[] Args { get { return new object[] { this.Data.eventId, this.Data.missionId }; } }

		public override bool IsValid()
		{
			// Both ids must be present; either one null or empty makes the request invalid.
			return !string.IsNullOrEmpty(this.Data.eventId) && !string.IsNullOrEmpty(this.Data.missionId);
		}
	}

	/// <summary>
	/// A notice that can wait until something else is sent.
	/// </summary>
	public class StartEventMissionRpcCommand : EventMissionRpcCommand<StartEventMissionPersistence>
	{
		public StartEventMissionRpcCommand()
		{
		}

		public StartEventMissionRpcCommand(string eventId, string missionId) : base(eventId, missionId)
		{
		}

		public override string Method { get { return "StartEventMission"; } }

		/// <summary>
		/// Overrides the base default of false for every start-mission command.
		/// </summary>
		public override bool ShouldWaitForDispatch()
		{
			return true;
		}
	}

	public class CompleteEventMissionRpcCommand : EventMissionRpcCommand<CompleteEventMissionPersistence>
	{
		public CompleteEventMissionRpcCommand()
		{
		}

		public CompleteEventMissionRpcCommand(string eventId, string missionId) : base(eventId, missionId)
		{
		}

		public override string Method { get { return "CompleteEventMission"; } }
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class ConsumeRewardsPersistence : BaseCommsPersistence
	{
		/// <summary>
		/// Starts empty so that a command built without rewards fails IsValid.
		/// </summary>
		public string[] rewards = new string[0];
		public bool userInitiated;
	}

	public class ConsumeRewardsCommand : PersistedRpcCommand<ConsumeRewardsPersistence>
	{
		public static ConsumeRewardsCommand Create(string[] rewards, bool userInitiated)
		{
			var cmd = new ConsumeRewardsCommand();
			cmd.Data.rewards = rewards;
			cmd.Data.userInitiated = userInitiated;
			return cmd;
		}

		public override string Method { get { return "ConsumeRewards"; } }

		public override object[] Args { get { return new object[] { this.Data.rewards, this.Data.userInitiated }; } }

		public override bool IsValid()
		{
			// Only a non-empty reward list is valid.
			return this.Data.rewards.Length > 0;
		}
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class SendProfilePersistence : BaseCommsPersistence
	{
	}

	/// <summary>
	/// Carries only the attached profile, for when it is overdue.
	/// </summary>
	public class SendProfileRpcCommand : PersistedRpcCommand<SendProfilePersistence>
	{
		public override string Method { get { return "SendProfile"; } }

		public override bool IsValid()
		{
			// No data of its own to check, so every instance is valid.
			return true;
		}
	}
}
