// Stand-in for the maker's network library (com.torvinex.network): the device's credential kept
// in prefs, the login against the host's server, and the session's services.
using System;
using PangolinServer;
using UnityEngine;

namespace com.torvinex.network
{
    public class CintaProvider
    {
        private const string CINTA_PREF = "torvinex.cinta";
        private const string PENDING_RESTORE_CINTA_PREF = "torvinex.pendingRestoreCinta";

        public string Cinta
        {
            get
            {
                var cinta = PlayerPrefs.GetString(CINTA_PREF, null);
                if (string.IsNullOrEmpty(cinta))
                {
                    cinta = Guid.NewGuid().ToString("N");
                    Cinta = cinta;
                }
                return cinta;
            }
            set => Store(CINTA_PREF, value);
        }

        public static string PendingRestoreCinta
        {
            get => PlayerPrefs.GetString(PENDING_RESTORE_CINTA_PREF, null);
            set => Store(PENDING_RESTORE_CINTA_PREF, value);
        }

        private static void Store(string key, string value)
        {
            if (value == null)
            {
                PlayerPrefs.DeleteKey(key);
            }
            else
            {
                PlayerPrefs.SetString(key, value);
            }
            PlayerPrefs.Save();
        }
    }

    public class Authenticator
    {
        public readonly CintaProvider CintaProvider = new CintaProvider();
    }

    public class LoginManager
    {
        public readonly Authenticator Authenticator = new Authenticator();

        /// <summary>
        /// Logs the device's credential in at the host; false when the host cannot be reached.
        /// </summary>
        public bool Login(string host, Services services)
        {
            var server = GameServer.At(host);
            if (!server.IsUp)
            {
                return false;
            }
            // A recovered credential, until the game installs it, logs in to the recovered account.
            var pending = CintaProvider.PendingRestoreCinta;
            services.Authentication.Clide = server.Login(string.IsNullOrEmpty(pending) ? Authenticator.CintaProvider.Cinta : pending);
            services.Config.NetConfig.host = host;
            return true;
        }

        public bool IsReachable(Services services) => GameServer.At(services.Config.NetConfig.host).IsUp;
    }

    public class Services
    {
        public readonly AuthenticationService Authentication = new AuthenticationService();
        public readonly ConfigService Config = new ConfigService();
    }

    public class AuthenticationService
    {
        public string Clide;
    }

    public class ConfigService
    {
        public readonly NetConfig NetConfig = new NetConfig();
    }

    public class NetConfig
    {
        public string host;
    }
}
