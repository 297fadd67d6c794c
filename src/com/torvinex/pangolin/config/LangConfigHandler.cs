using System.Collections.Generic;
using System.Text.Json;
using com.torvinex.cms;

namespace com.torvinex.pangolin.config
{
	/// <summary>
	/// Texts by language and key. The game ships none: until the CMS hands a version over, every
	/// text is the code's own fallback.
	/// </summary>
	public class LangConfigHandler : ConfigHandleBase
	{
		public static readonly LangConfigHandler Instance = new LangConfigHandler();

		private Dictionary<string, Dictionary<string, string>> texts = new Dictionary<string, Dictionary<string, string>>();

		public override string Name { get { return "lang"; } }

		public override void Load(string data, int version)
		{
			this.texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(data);
			this.version = version;
		}

		public string Get(string language, string key)
		{
			return key != null && texts.TryGetValue(language, out var byKey) && byKey.TryGetValue(key, out var text) ? text : null;
		}
	}
}
