/*
 * Navigation parameters for action views: the target device and last selected navigation entry.
 */
using dalviNo.Models;

namespace dalviNo.ViewParameters
{
    public class ActionParameters : ClosableViewParameters
    {
        public Device Device;
        public string LastNavigationSelected;
    }
}
