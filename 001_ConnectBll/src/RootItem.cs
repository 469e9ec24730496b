/*
 * Root of the persisted settings: the plugin list, and MaxFileSize, which the folder monitor reads
 * as megabytes.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace Connect.Bll
{
	public class RootItem
	{
		public ObservableCollection<PluginItem> Plugins { get; set; }
		public int MaxFileSize { get; set; }
        
		public RootItem()
		{
			Plugins = new ObservableCollection<PluginItem>();
        }

		public bool HasPlugins()
		{
			return Plugins.Count > 0;
		}

		public PluginItem GetPluginByID(int pluginID)
		{
			// Returns the first match or null; duplicate IDs are not rejected.
			return Plugins.Where(item => item.PluginID == pluginID).FirstOrDefault();
		}
	}
}
