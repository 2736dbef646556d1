/*
 * Persists a map from user name to latest connection time as indented JSON. Load reads the whole
 * file and Save writes the whole file.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace C4W_SmileWebNotifications
{
	// Data.json: the latest connection of each user
	public sealed class C4W_SmileWebNotifications_Data
	{
		// User name to ISO 8601 time
		public Dictionary<string, string> UserNameAndLatestConnection { get; set; } = new Dictionary<string, string>();

		static public C4W_SmileWebNotifications_Data Load(string in_strPath)
		{
			// Throws if the file is missing. A file holding only null gives a null result, not an
			// empty object.
			return JsonConvert.DeserializeObject<C4W_SmileWebNotifications_Data>(File.ReadAllText(in_strPath));
		}

		public void Save(string in_strPath)
		{
			File.WriteAllText(in_strPath, JsonConvert.SerializeObject(this, Formatting.Indented));
		}
	}
}
