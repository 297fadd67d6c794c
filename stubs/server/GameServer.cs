// Stand-in for the game's server, in process: one per host, reached through the rpc stand-in.
// It keeps accounts by credential, recovery codes, league rooms, events and config documents, and
// answers each command from that state, which it keeps in a file per host under the
// PANGOLIN_SERVER_DATA folder. Tests and runs set the state through its public members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PangolinServer
{
    public class Account
    {
        public string Clide;
        public byte[] Profile;
        public bool ApplyProfile;
        public bool IsDebug;
        public string LeagueRoom;
        public readonly List<string> StartedEvents = new List<string>();
        public readonly List<string> Missions = new List<string>();
        public readonly List<string> ConsumedRewards = new List<string>();
    }

    public class ConfigDocument
    {
        public int Version;
        public string Data;
    }

    public class GameServer
    {
        private static readonly Dictionary<string, GameServer> hosts = new Dictionary<string, GameServer>();
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
        };
        private string file;

        [JsonIgnore]
        public bool IsUp = true;
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public readonly Dictionary<string, string> RecoveryCodes = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> LeagueRooms = new Dictionary<string, byte[]>();
        public readonly HashSet<string> Events = new HashSet<string>();
        public readonly Dictionary<string, ConfigDocument> Configs = new Dictionary<string, ConfigDocument>();

        public static GameServer At(string host)
        {
            if (!hosts.TryGetValue(host, out var server))
            {
                var folder = Environment.GetEnvironmentVariable("PANGOLIN_SERVER_DATA") ?? Path.Combine(Path.GetTempPath(), "pangolin-server");
                var file = Path.Combine(folder, host + ".json");
                hosts[host] = server = File.Exists(file) ? JsonSerializer.Deserialize<GameServer>(File.ReadAllText(file), Json) : new GameServer();
                server.file = file;
            }
            return server;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
        }

        public static void ResetAll() => hosts.Clear();

        /// <summary>
        /// A credential seen for the first time gets a new account and clide.
        /// </summary>
        public string Login(string cinta)
        {
            if (!Accounts.TryGetValue(cinta, out var account))
            {
                Accounts[cinta] = account = new Account { Clide = "clide-" + Guid.NewGuid().ToString("N").Substring(0, 8) };
                Save();
            }
            return account.Clide;
        }

        public Account AccountByClide(string clide) => Accounts.Values.Single(a => a.Clide == clide);

        public object Handle(string clide, string method, object[] args, byte[] profile)
        {
            var answer = Answer(AccountByClide(clide), method, args, profile);
            Save();
            return answer;
        }

        private object Answer(Account account, string method, object[] args, byte[] profile)
        {
            if (profile != null)
            {
                account.Profile = profile;
            }
            switch (method)
            {
                case "Sync":
                    return new object[] { account.Profile, account.ApplyProfile, account.IsDebug };
                case "CompleteRestoreAudit":
                    account.ApplyProfile = false;
                    return null;
                case "SendProfile":
                    return null;
                case "UpdateLeagueRoom":
                    account.LeagueRoom = (string)args[0];
                    return LeagueRooms.TryGetValue(account.LeagueRoom, out var room) ? room : null;
                case "StartEvent":
                    var known = Events.Contains((string)args[0]);
                    if (known)
                    {
                        account.StartedEvents.Add((string)args[0]);
                    }
                    return known;
                case "StartEventMission":
                case "CompleteEventMission":
                    account.Missions.Add(method + " " + args[0] + "/" + args[1]);
                    return null;
                case "ConsumeRewards":
                    account.ConsumedRewards.AddRange((string[])args[0]);
                    return null;
                case "RecoverLogin":
                    if (!RecoveryCodes.TryGetValue((string)args[0], out var cinta))
                    {
                        return null;
                    }
                    if ((bool)args[1])
                    {
                        RecoveryCodes.Remove((string)args[0]);
                    }
                    return cinta;
                case "GetConfigVersion":
                    return Configs.TryGetValue((string)args[0], out var doc) ? doc.Version : (object)null;
                case "DownloadConfig":
                    return Configs[(string)args[0]].Data;
                default:
                    throw new InvalidOperationException("Unknown method " + method);
            }
        }
    }
}
