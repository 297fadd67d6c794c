/*
 * Holds the single game config and swaps it when a new version loads. LoadShipped reads
 * GameConfig.json beside the application, takes its "version" field and passes the whole text to
 * Load. Load deserializes, resolves references, replaces Data and version together, then raises
 * ConfigChanged. The remaining helpers read Data and fall back on the enum name when a resource
 * has no template.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using com.torvinex.cms;
using UnityEngine;

namespace com.torvinex.pangolin.config
{
	/// <summary>
	/// Holds the game config: the file shipped with the game at boot, then any newer version the
	/// CMS hands over.
	/// </summary>
	public class GameConfigHandler : ConfigHandleBase
	{
		public static readonly GameConfigHandler Instance = new GameConfigHandler();

		/// <summary>
		/// Config types use public fields, which System.Text.Json skips unless IncludeFields is
		/// set; the converter lets enums appear as their names.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			IncludeFields = true,
			Converters = { new JsonStringEnumConverter() }
		};

		public event Action ConfigChanged;

		public override string Name { get { return "game"; } }

		public GameConfigData Data { get; private set; }

		public GlobalConfig GlobalConfig { get { return Data.GlobalConfig; } }

		public void LoadShipped()
		{
			var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "GameConfig.json"));
			Load(json, (int)JsonNode.Parse(json)["version"]);
		}

		public override void Load(string data, int version)
		{
			var config = JsonSerializer.Deserialize<GameConfigData>(data, JsonOptions);
			// References are resolved before Data is replaced, so readers and ConfigChanged
			// listeners never see unresolved fields; if deserializing or resolving throws, the old
			// Data and version stay.
			config.ResolveReferences();
			this.Data = config;
			this.version = version;
			this.ConfigChanged?.Invoke();
		}

		public string GetResourceName(ResourceType type)
		{
			// The key is "resource-name-" plus the enum name, for example
			// "resource-name-SoftCurrency1"; the template's name, or the enum name when there is
			// no template, is passed along with it.
			return Lang.Tran("resource-name-" + type, Data.GetResource(type)?.name ?? type.ToString());
		}

		public Sprite GetResourceSprite(ResourceType type)
		{
			// The "Icons/" path is used only when the type has no template or its icon is null,
			// for example "Icons/PremiumCurrency".
			return ResourceCache.Load<Sprite>(Data.GetResource(type)?.icon ?? "Icons/" + type);
		}

		public Sprite GetBlurredResourceSprite(ResourceType type)
		{
			return ResourceCache.Load<Sprite>(Data.GetResource(type)?.blurredIcon ?? "Icons/" + type);
		}

		public LeagueRoomTemplate GetLeagueRoom(int tier)
		{
			// The first room with the tier, or null when none matches.
			return Data.LeagueRooms.Find(r => r.Tier == tier);
		}
	}
}
