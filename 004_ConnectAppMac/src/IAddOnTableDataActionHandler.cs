/*
 * Defines edit and delete actions, which a handler receives along with a plugin id.
 */
namespace Connect.App.Mac
{
	public enum DataAction
	{
		Edit,
		Delete
	}

	public interface IAddOnTableDataActionHandler
	{
		void handleTableDataAction (DataAction dataAction, int pluginId);
	}
}
