/*
 * Menu entries numbered from 1, so the default value 0 matches none of them.
 */
namespace dalviNo.Models {
	public enum MenuItemType {

		Home = 1,

		DeviceList,

		Files,

		Settings
	}
}
