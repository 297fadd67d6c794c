/*
 * Static helpers for the game's text and time. Logger prefixes each message with a level and
 * channel and writes it to the engine's console. DateUtils converts between DateTime and Unix
 * seconds or days. StringUtils, ScoreTracker and NumberUtil format numbers with the invariant
 * culture. Lang looks up text in DeviceSettings.Language on every call, so changing the language
 * affects the next lookup. DeviceSettings keeps its values in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using com.torvinex.pangolin.config;
using UnityEngine;

/// <summary>
/// Channel logging to the engine's console.
/// </summary>
public static class Logger
{
    public static void InfoCh(string channel, params object[] parts)
    {
        Write("INFO", channel, parts);
    }

    public static void WarnCh(string channel, params object[] parts)
    {
        Write("WARN", channel, parts);
    }

    public static void ErrorCh(string channel, int code, params object[] parts)
    {
        // The code becomes part of the level tag, so code 5 on channel "net" prints as "[ERROR
        // 5][net] ...".
        Write("ERROR " + code, channel, parts);
    }

    private static void Write(string level, string channel, object[] parts)
    {
        // Parts are joined with spaces, so InfoCh("net", "id=", 3) gives "[INFO][net] id= 3".
        Debug.Log("[" + level + "][" + channel + "] " + string.Join(" ", parts));
    }
}

public static class DateUtils
{
    public static DateTime UnixSecondsToDateTime(long secs)
    {
        return DateTime.UnixEpoch.AddSeconds(secs);
    }

    public static long DateTimeToUnixSecs(DateTime time)
    {
        // The cast truncates toward zero and drops fractional seconds, so 1.9 s becomes 1.
        return (long)(time - DateTime.UnixEpoch).TotalSeconds;
    }

    public static int DateTimeToUnixDays(DateTime time)
    {
        // Floor rounds down even before the epoch, so half a day before it gives -1 rather than 0.
        return (int)Math.Floor((time - DateTime.UnixEpoch).TotalDays);
    }

    /// <summary>
    /// The two largest units, as "1d 2h" or "5m" with " " as the separator.
    /// </summary>
    public static string CreateShortTimeSpanString(TimeSpan span, string separator)
    {
        // Leading zero units are skipped, then two units are taken and zeros among them dropped.
        // For example, 1d 2h 3m gives "1d 2h", while 5h 0m 7s gives only "5h".
        var parts = new[] { (span.Days, "d"), (span.Hours, "h"), (span.Minutes, "m"), (span.Seconds, "s") }
            .SkipWhile(p => p.Item1 == 0).Take(2).Where(p => p.Item1 != 0).Select(p => p.Item1 + p.Item2);
        // A span with no nonzero unit among the four gives "0s".
        return parts.Any() ? string.Join(separator, parts) : "0s";
    }
}

public static class StringUtils
{
    public static string AddCommasToLong(long value)
    {
        // For example, 1234567 gives "1,234,567", whatever the device's culture.
        return value.ToString("#,0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows at least minDecimals decimals and up to two more: 1.5 with 0 gives "1.5".
    /// </summary>
    public static string AddCommasToFloat(float value, int minDecimals)
    {
        // With minDecimals 2 the format is "#,0.00##", so 1234.5 gives "1,234.50".
        return value.ToString("#,0." + new string('0', minDecimals) + "##", CultureInfo.InvariantCulture);
    }
}

public static class NumberUtil
{
    public static string TranBonusPercent(int percent)
    {
        // The fallback shows the substitution: 15 gives "+15%".
        return Lang.Tran("bonus-percent", "Number", percent.ToString(CultureInfo.InvariantCulture), "+[Number]%");
    }
}

public static class ScoreTracker
{
    /// <summary>
    /// With commas, and in thousands ("1,500K") from a million up.
    /// </summary>
    public static string GetCommaShortenedScore(long score)
    {
        // Integer division drops the remainder, so 1,500,999 gives "1,500K", and 999,999 stays
        // unshortened.
        return score < 1000000 ? StringUtils.AddCommasToLong(score) : StringUtils.AddCommasToLong(score / 1000) + "K";
    }
}

public static class ArrayUtils
{
    public static T Find<T>(T[] array, Predicate<T> match)
    {
        // A null array gives default(T) instead of passing null to Array.Find.
        return array == null ? default(T) : Array.Find(array, match);
    }
}

public static class ResourceCache
{
    public static T Load<T>(string path) where T : UnityEngine.Object
    {
        return Resources.Load<T>(path);
    }
}

/// <summary>
/// The current language's text for a key, else the code's fallback, with "[Param]" filled in.
/// </summary>
public static class Lang
{
    public static string Tran(string key, string fallback = null)
    {
        // Falls back in order: translated text, then the caller's fallback, then the key itself.
        return LangConfigHandler.Instance.Get(DeviceSettings.Language, key) ?? fallback ?? key;
    }

    public static string Tran(string key, string param, string value, string fallback)
    {
        return Tran(key, new Dictionary<string, string> { { param, value } }, fallback);
    }

    public static string Tran(string key, Dictionary<string, string> parameters, string fallback)
    {
        var text = Tran(key, fallback);
        foreach (var parameter in parameters)
        {
            // Every occurrence of the bracketed name is replaced, not just the first.
            text = text.Replace("[" + parameter.Key + "]", parameter.Value);
        }
        return text;
    }
}

/// <summary>
/// Settings of this device, kept in the prefs.
/// </summary>
public static class DeviceSettings
{
    private const string LANGUAGE_PREF = "pangolin.Language";
    private const string REGISTRATION_PREF = "pangolin.RegistrationTimestamp";

    public static event Action<string> LanguageChanged;

    public static string Language
    {
        // Reads "en" until a language has been set.
        get { return PlayerPrefs.GetString(LANGUAGE_PREF, "en"); }
        set
        {
            PlayerPrefs.SetString(LANGUAGE_PREF, value);
            PlayerPrefs.Save();
            // Listeners run after the value is stored, so Lang lookups they make already use the
            // new language.
            LanguageChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Unix seconds of the day this device started its player.
    /// </summary>
    public static long RegistrationTimestamp
    {
        // Kept as text so a full long fits; an unset pref reads as 0.
        get { return long.Parse(PlayerPrefs.GetString(REGISTRATION_PREF, "0")); }
        set
        {
            PlayerPrefs.SetString(REGISTRATION_PREF, value.ToString());
            PlayerPrefs.Save();
        }
    }
}
