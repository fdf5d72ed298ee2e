/*
 * Declares a hook that subscribes the action which closes the waiting window.
 */
using Prism.Events;

namespace dalviNo.Interfaces
{
    internal interface IWaitingWindowEvent
    {
        void SubscribeCloseWaitingWindowAction(Action windowClose);
    }

}
