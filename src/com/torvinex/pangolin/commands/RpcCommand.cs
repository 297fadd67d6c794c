using System;
using com.torvinex.pangolin.config;
using com.torvinex.pangolin.model;
using com.torvinex.rpc;
using ProtoBuf;
using UnityEngine;

namespace com.torvinex.pangolin.commands
{
	public class BatchRequestHeader
	{
	}

	public class BatchResponseHeader
	{
	}

	public class RequestHeader
	{
	}

	public class ResponseHeader
	{
	}

	public enum NetworkRequestSupercedability
	{
		DoesNotSupercede,
		Supercedes,
		NewerShouldBeDiscarded,
		CannotGoFurtherBack
	}

	/// <summary>
	/// A request kept in the transaction log until the server has answered it.
	/// </summary>
	public interface IPersistedNetworkRequest : INetworkCommand
	{
		int GameConfigVersion { get; }

		int LangConfigVersion { get; }

		UserProfileTO Profile { get; set; }

		Type GetPersistedType();

		BaseCommsPersistence Save();

		void Load(BaseCommsPersistence persistence);

		bool IsValid();

		void SetCurrentConfig();

		NetworkRequestSupercedability IsSupercededBy(IPersistedNetworkRequest newer);

		bool ShouldWaitForDispatch();

		void MarkDispatched();
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class AppInfo
	{
		public string version;
	}

	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	public class AnalyticsData
	{
		public AppInfo app;
	}

	/// <summary>
	/// What a persisted request writes to its log file. Each subtype is listed here so that reading
	/// the base type gives the subtype back.
	/// </summary>
	[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
	[ProtoInclude(100, typeof(UpdateLeagueRoomPersistence))]
	[ProtoInclude(101, typeof(StartEventMissionPersistence))]
	[ProtoInclude(102, typeof(ConsumeRewardsPersistence))]
	[ProtoInclude(103, typeof(SendProfilePersistence))]
	public class BaseCommsPersistence
	{
		public long id;
		public int gameConfigVersion;
		public int langConfigVersion;
		public AnalyticsData analyticsData;
	}

	/// <summary>
	/// A command for the game's server. A profile set on it is sent along, and a success then
	/// records the send time.
	/// </summary>
	public abstract class RpcCommand : INetworkCommand
	{
		public NetworkCallStatus CallStatus { get; set; }

		public abstract string Method { get; }

		public virtual object[] Args { get { return new object[0]; } }

		public UserProfileTO Profile { get; set; }

		public int GameConfigVersion { get; protected set; }

		public int LangConfigVersion { get; protected set; }

		byte[] INetworkCommand.AttachedProfile
		{
			get { return this.Profile == null ? null : raksha.ProtoOutput.ToBytes(this.Profile); }
		}

		public void SetCurrentConfig()
		{
			this.GameConfigVersion = GameConfigHandler.Instance.version;
			this.LangConfigVersion = LangConfigHandler.Instance.version;
		}

		public void HandleResponse(object response)
		{
			if (this.Profile != null)
			{
				App.Instance.Network.MarkLastProfileSendTime();
			}
			this.OnResponse(response);
		}

		protected virtual void OnResponse(object response)
		{
		}
	}

	/// <summary>
	/// A command whose state is its persistence object, so saving and reloading hand that object
	/// over as it is.
	/// </summary>
	public abstract class PersistedRpcCommand<TPersistence> : RpcCommand, IPersistedNetworkRequest
		where TPersistence : BaseCommsPersistence, new()
	{
		protected TPersistence Data = new TPersistence();

		public Type GetPersistedType()
		{
			return typeof(TPersistence);
		}

		public BaseCommsPersistence Save()
		{
			this.Data.gameConfigVersion = this.GameConfigVersion;
			this.Data.langConfigVersion = this.LangConfigVersion;
			this.Data.analyticsData = new AnalyticsData { app = new AppInfo { version = Application.version } };
			return this.Data;
		}

		public void Load(BaseCommsPersistence persistence)
		{
			this.Data = (TPersistence)persistence;
			this.GameConfigVersion = persistence.gameConfigVersion;
			this.LangConfigVersion = persistence.langConfigVersion;
		}

		public abstract bool IsValid();

		public virtual NetworkRequestSupercedability IsSupercededBy(IPersistedNetworkRequest newer)
		{
			return NetworkRequestSupercedability.DoesNotSupercede;
		}

		public virtual bool ShouldWaitForDispatch()
		{
			return false;
		}

		public void MarkDispatched()
		{
			Logger.InfoCh("net", "Dispatched", this.Method, "id=", this.Data.id);
		}
	}
}
