/*
 * Installs process-wide Json.NET defaults, so JsonConvert calls made afterwards without explicit
 * settings write camelCase, indented JSON, omit null members and treat dates as UTC ISO strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Connect.Bll
{
	public static class CustomJsonSettings
	{
		public static void InitJsonSettings()
		{
			JsonConvert.DefaultSettings = () => new JsonSerializerSettings
			{
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				Formatting = Formatting.Indented,
				DateTimeZoneHandling = DateTimeZoneHandling.Utc,
				NullValueHandling = NullValueHandling.Ignore,
				Converters = new System.Collections.Generic.List<JsonConverter> {
							new IsoDateTimeConverter()
						}
			};
		}
	}
}
