/*
 * Settings entry for one plugin's watched folder and upload endpoint; instances sort by PluginID
 * alone.
 */
using System;
using Newtonsoft.Json;

namespace Connect.Bll
{

	public class PluginItem : IComparable<PluginItem>
	{
		public int PluginID { get; set; }
		public string Name { get; set; }
		public string MonitorFolder { get; set; }
		public string Endpoint { get; set; }
		public string ApiToken { get; set; }

		public int CompareTo(PluginItem other)
		{
			return PluginID.CompareTo(other.PluginID);
		}
	}
}
