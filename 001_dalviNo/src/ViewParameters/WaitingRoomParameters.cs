/*
 * Bundles a device with a WindowInfo whose available height can notify bindings when it changes.
 */
using Prism.Mvvm;
using dalviNo.Models;

namespace dalviNo.ViewParameters
{
    public class WaitingRoomParameters : ClosableViewParameters
    {
        public Device Device;
        public WindowInfo WindowInfo;

        public WaitingRoomParameters()
        {



        }
    }
}
