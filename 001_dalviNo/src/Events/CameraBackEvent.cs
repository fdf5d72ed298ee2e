/*
 * Prism publish/subscribe event that carries a CameraBackResult. Its close-action subscription
 * runs a parameterless callback on every publish and ignores the payload.
 */
using System;
using Prism.Events;
using dalviNo.Interfaces;

namespace dalviNo.Events
{
	public class CameraBackEvent : PubSubEvent<CameraBackResult>, IWaitingWindowEvent
	{
		private Action<CameraBackResult> m_closeWaitingWindowAction;

		public void SubscribeCloseWaitingWindowAction(Action CloseWaitingWindow)
		{
			m_closeWaitingWindowAction = args => CloseWaitingWindow.Invoke();
			Subscribe(m_closeWaitingWindowAction);
		}
	}
}
