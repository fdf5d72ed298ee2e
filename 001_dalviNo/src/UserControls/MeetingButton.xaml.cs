/*
 * Size variants for a meeting button: Large is 0 and Small is 1.
 */
using System.Windows.Controls;

namespace dalviNo.UserControls {

	public enum MeetingButtonType {

		Large,

		Small
	}
}
