/*
 * Checks the on-disk request log in the persistent data folder. Each enqueued request becomes a
 * file named by a counter, a restart reloads the files as queued requests in that order, and new
 * names keep counting up. The second test plants hand-written files, then checks which ones
 * survive a restart, how later requests remove earlier files, and that clearing the queue and
 * wiping the log empty the folder.
 */
using System.IO;
using System.Linq;
using com.torvinex.pangolin.commands;
using com.torvinex.pangolin.config;
using UnityEngine;
using Xunit;

public class RequestLogTests
{
    private static string LogFolder => Path.Combine(Application.persistentDataPath, "network-transactions");

    /// <summary>
    /// Leaves out persistentId so only request files are compared; names sort as strings, so "10"
    /// comes before "7".
    /// </summary>
    private static string[] Files => Directory.GetFiles(LogFolder).Select(Path.GetFileName).Where(f => f != "persistentId").OrderBy(f => f).ToArray();

    private static UpdateLeagueRoomRpcCommand Room(int tier) => new UpdateLeagueRoomRpcCommand(GameConfigHandler.Instance.GetLeagueRoom(tier));

    [Fact]
    public void RequestsAreStoredAndReloadedInOrderAfterARestart()
    {
        using var game = new TestGame();
        var app = game.Boot();
        app.Network.EnqueueRequest(Room(1));
        app.Network.EnqueueRequest(new StartEventMissionRpcCommand("event", "mission"));
        Assert.Equal(new[] { "0", "1" }, Files);

        app.Restart();
        Assert.Equal(new[] { typeof(UpdateLeagueRoomRpcCommand), typeof(StartEventMissionRpcCommand) },
            app.Network.NetworkRequests.Select(r => r.GetType()));
        // Every reloaded request carries game config version 1.
        Assert.All(app.Network.NetworkRequests, r => Assert.Equal(1, r.GameConfigVersion));
        app.Network.EnqueueRequest(Room(2));
        Assert.Equal(new[] { "0", "1", "2" }, Files);
    }

    [Fact]
    public void InvalidFilesAreDroppedUnknownOnesKeptSupersededOnesDeletedAndIdsNeverReused()
    {
        using var game = new TestGame();
        var app = game.Boot();
        File.WriteAllBytes(Path.Combine(LogFolder, "5"), raksha.ProtoOutput.ToBytes<BaseCommsPersistence>(new UpdateLeagueRoomPersistence()));
        File.WriteAllBytes(Path.Combine(LogFolder, "7"), raksha.ProtoOutput.ToBytes(new BaseCommsPersistence()));
        app.Restart();
        Assert.Empty(app.Network.NetworkRequests);
        // File 5 is deleted and file 7 is kept, yet neither loads as a queued request.
        Assert.Equal(new[] { "7" }, Files);

        app.Network.EnqueueRequest(Room(1));
        app.Network.EnqueueRequest(Room(2));
        app.Network.EnqueueRequest(Room(1));
        // The three requests get ids 8, 9 and 10, all past the kept file 7; file 8 is gone and
        // only two requests stay queued.
        Assert.Equal(new[] { "10", "7", "9" }, Files);
        Assert.Equal(2, app.Network.NetworkRequests.Count);

        app.Network.ClearQueue();
        // Clearing the queue deletes its request files but leaves file 7, which never became a
        // request.
        Assert.Equal(new[] { "7" }, Files);
        NetworkTransactionLog.WipeTransactionLog();
        // After the wipe not even persistentId is left.
        Assert.Empty(Directory.GetFiles(LogFolder));

        // With the id file lost, a new request still goes past the stored file 0.
        File.WriteAllBytes(Path.Combine(LogFolder, "0"), raksha.ProtoOutput.ToBytes(new BaseCommsPersistence()));
        app.Restart();
        app.Network.EnqueueRequest(Room(1));
        Assert.Equal(new[] { "0", "1" }, Files);
    }
}
