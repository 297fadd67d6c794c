/*
 * Keeps the league room entries from the server's last reply and a flag for scores not yet seen.
 * StartRefresh queues an UpdateLeagueRoom request for the profile's tier; RecieveNewData replaces
 * the entries wholesale.
 */
using System.Collections.Generic;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;

namespace com.torvinex.pangolin.model
{
	/// <summary>
	/// The player's league room as the server last sent it.
	/// </summary>
	public class LeagueRoomModel
	{
		public readonly List<LeagueEntryTO> Entries = new List<LeagueEntryTO>();

		public bool HasUnseenScores { get; private set; }

		public void RecieveNewData(LeagueRoomTO room)
		{
			this.Entries.Clear();
			if (room != null)
			{
				this.Entries.AddRange(room.Entries);
			}
			// Set even for a null room, which leaves the list empty.
			this.HasUnseenScores = true;
		}

		public void SetSeenLeagueScores()
		{
			this.HasUnseenScores = false;
		}

		public void StartRefresh()
		{
			// A tier with no room gives null, and the command's constructor then throws
			// NullReferenceException.
			var room = GameConfigHandler.Instance.GetLeagueRoom(App.Instance.Profile.LeagueTier);
			App.Instance.Network.EnqueueRequest(new UpdateLeagueRoomRpcCommand(room));
		}
	}
}
