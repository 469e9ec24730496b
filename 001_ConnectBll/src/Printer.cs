/*
 * Printer entry: an identifier plus a name for display.
 */
using Newtonsoft.Json;

namespace Connect.Bll
{
	public class Printer
	{
		public string identifier { get; set; }
		public string displayName { get; set; }
	}
}
