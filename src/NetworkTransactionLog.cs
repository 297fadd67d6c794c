using System.IO;

using UnityEngine;

using System;
using System.Collections.Generic;
using System.Reflection;

using com.torvinex.pangolin.commands;

using IOPath = System.IO.Path;

/// <summary>
/// Saves each queued request as a numbered file, so that loading in id order rebuilds the send
/// order.
/// </summary>
public class NetworkTransactionLog
{
    public static readonly Dictionary<Type, Type> commandTypeByPersistedType;

    private long persistentId = -1;

    public readonly Dictionary<IPersistedNetworkRequest, long> persistentIdsByRequest = new Dictionary<IPersistedNetworkRequest, long>();

    /// <summary>
    /// Creates one instance of each concrete request type to map its persisted type to itself.
    /// Every such type needs a public parameterless constructor. Two types sharing a persisted type
    /// leave the last one found.
    /// </summary>
    static NetworkTransactionLog()
    {
        NetworkTransactionLog.commandTypeByPersistedType = new Dictionary<Type, Type>();

        var queuableRequestType = typeof(IPersistedNetworkRequest);
        var requestTypes = typeof(NetworkManager).Assembly.GetTypes();
        foreach (var type in requestTypes)
        {
            if (queuableRequestType.IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface)
            {
                Debug.Log("Found queuable request type: " + type);
                var req = Activator.CreateInstance(type) as IPersistedNetworkRequest;
                commandTypeByPersistedType[req.GetPersistedType()] = type;
            }
        }
    }

    public NetworkTransactionLog()
    {
        var dir = GetTransactionDirectory();
        Directory.CreateDirectory(dir);
    }

    private long PersistentId
    {
        /*
         * Note, we want the values of the file numbers to always increase
         * (and we want this to be across uninstalls).
         * This allows us to ensure we load the transactions in the correct order.
         * 
         * Order is important here because we want the request order to always be honoured
         * as different types of requests have very different distribution patterns, with some
         * typically being very dense, and some very sparse. This should also help prevent request
         * order issues caused by von tracks not updating timestamps correctly, and potentially other issues.
         * 
         * We don't strictly need to honour all request order, but we always should be dealing with
         * contiguous blocks of requests so that we don't see a request before we see any of the
         * supercede requests which may have happened before it.
         */
        get
        {
            // -1 means not yet read. A missing or short id file starts at 0.
            if (this.persistentId == -1)
            {
                this.persistentId = 0;

                string idFile = GetTransactionFilename("persistentId");
                if (File.Exists(idFile))
                {
                    var bytes = File.ReadAllBytes(idFile);
                    if (bytes.Length >= 8)
                    {
                        this.persistentId = BitConverter.ToInt64(bytes, 0);
                    }
                }
            }

            return this.persistentId;
        }
        set
        {
            if (this.persistentId != value)
            {
                this.persistentId = value;

                string idFile = GetTransactionFilename("persistentId");
                // Writes on every change, so each StoreItem costs two file writes.
                File.WriteAllBytes(idFile, BitConverter.GetBytes(this.persistentId));
            }
        }
    }

    public void StoreItem(IPersistedNetworkRequest cmd)
    {
        // Keyed by instance, so storing the same request twice keeps the first file.
        if (!this.persistentIdsByRequest.TryGetValue(cmd, out long id))
        {
            // The post-increment uses the current id and persists the next one.
            id = this.PersistentId++;
            this.persistentIdsByRequest[cmd] = id;

            var filename = GetTransactionFilename(id.ToString());
            var transactionItem = cmd.Save();
            // The id is written inside the payload as well as in the file name.
            transactionItem.id = id;
            var itemBytes = raksha.ProtoOutput.ToBytes(transactionItem);
            File.WriteAllBytes(filename, itemBytes);
        }
        else
        {
            Logger.WarnCh("net", "Not storing item ", cmd, "as it already has id", id);
        }
    }

    /// <summary>
    /// Deletes the stored file of the given request and forgets its id.
    /// </summary>
    /// <param name="item"></param>
    public void DiscardItem(IPersistedNetworkRequest item)
    {
        if (this.persistentIdsByRequest.TryGetValue(item, out long id))
        {
            this.DiscardItem(id);
            this.persistentIdsByRequest.Remove(item);
        }
        else
        {
            Logger.WarnCh("comms", "Unable to delete", item, "from transaction log, can't find id");
        }
    }

    public void DiscardItem(long id)
    {
        var filename = id.ToString();
        var path = GetTransactionFilename(filename);
        File.Delete(path);
        Logger.InfoCh("comms", "Discarding from transaction log", path);
    }

    public List<IPersistedNetworkRequest> LoadLog()
    {
        var dir = GetTransactionDirectory();
        var loadList = new List<IPersistedNetworkRequest>();

        var allFiles = Directory.GetFiles(dir);
        var sortedIds = new List<long>();
        foreach(var file in allFiles)
        {
            var f = IOPath.GetFileNameWithoutExtension(file);
            // Only numeric names are loaded, which skips the persistentId file.
            if (long.TryParse(f, out var id))
            {
                sortedIds.Add(id);
            }
        }
        sortedIds.Sort((a, b) => (int)(a - b));
        var lastFile = long.MinValue;
        foreach (var id in sortedIds)
        {
            var transactionFile = GetTransactionFilename(id.ToString());
            Type commandType = null;
            try
            {
                var bytes = File.ReadAllBytes(transactionFile);
                var cmd = raksha.ProtoInput.FromBytes<BaseCommsPersistence>(bytes);
                // A persisted type with no request type is skipped, and its file stays on disk.
                if (commandTypeByPersistedType.TryGetValue(cmd.GetType(), out commandType))
                {
                    // We have one where we can take the result wrap the source up in the target type
                    var reloadedCommand = (IPersistedNetworkRequest)Activator.CreateInstance(commandType);
                    reloadedCommand.Load(cmd);
                    if (reloadedCommand.IsValid())
                    {
                        this.persistentIdsByRequest[reloadedCommand] = id;
                        loadList.Add(reloadedCommand);
                        Logger.InfoCh("comms", "Reloaded log item ", id, "from file", transactionFile, commandType, "gc=", reloadedCommand.GameConfigVersion, "lc=", reloadedCommand.LangConfigVersion, "av=", cmd.analyticsData?.app.version);
                    }
                    else
                    {
                        Logger.WarnCh("comms", "Dropping reloaded log item ", id, "from file", transactionFile, commandType, "gc=", reloadedCommand.GameConfigVersion, "lc=", reloadedCommand.LangConfigVersion, "av=", cmd.analyticsData?.app.version);
                        // Requests that fail IsValid lose their file but still count toward
                        // lastFile below.
                        this.DiscardItem(id);
                    }
                }
            }
            catch (Exception err)
            {
                Logger.ErrorCh("comms", 24, "Failed to restore transaction log item", id, commandType, "from file", transactionFile, err.Message, err.StackTrace);
                this.DiscardItem(id);
                continue;
            }

            lastFile = id;
        }

        if (this.PersistentId <= lastFile)
        {
            // Moves the counter past every id on disk, so new files never reuse an old id. For
            // example, files 5 and 9 make the next id at least 10.
            this.PersistentId = lastFile + 1;
        }

        return loadList;
    }

    private static byte[] ReadAllBytes(BinaryReader reader)
    {
        using (var ms = new MemoryStream())
        {
            var buffer = new byte[4096];
            int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) != 0) 
            {
                ms.Write(buffer, 0, count);
            }
            return ms.ToArray();
        }
    }

    private static string GetTransactionFilename(string filename)
    {
        return IOPath.Combine(GetTransactionDirectory(), filename);
    }

    private static string GetTransactionDirectory()
    {
        return IOPath.Combine(Application.persistentDataPath, "network-transactions");
    }

    public static void WipeTransactionLog()
    {
        var dir = GetTransactionDirectory();
        var files = Directory.GetFiles(dir);
        foreach(var file in files)
        {
            Debug.Log("Deleting " + file);
            File.Delete(file);
        }
    }
}
