// Stand-in for the maker's settings library (com.torvinex.settings): the selected app config comes
// from settings (PANGOLIN_LOGIN_HOST, PANGOLIN_START_MODE), and the environment prefs are saved
// with the engine's prefs.
using System;
using UnityEngine;

namespace com.torvinex.settings
{
    public class AppConfig
    {
        public class LoginConfig
        {
            public string host;
        }

        public LoginConfig Login;

        public string StartMode;

        public static AppConfig Selected() => new AppConfig
        {
            Login = new LoginConfig { host = Environment.GetEnvironmentVariable("PANGOLIN_LOGIN_HOST") ?? "localhost" },
            StartMode = Environment.GetEnvironmentVariable("PANGOLIN_START_MODE") ?? "Online"
        };
    }

    public static class EnvironmentPrefs
    {
        public static void Save() => PlayerPrefs.Save();
    }
}
