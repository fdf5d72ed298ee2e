/*
 * Prism event that publishes a screen share error with an optional capture source. The
 * one-argument constructor leaves the source null.
 */
using Prism.Events;

namespace dalviNo.Events
{
	public class ScreenShareEvent : PubSubEvent<ScreenShareEventArgs>
	{
	}

	public class ScreenShareEventArgs
	{
		public ScreenShareEventArgs(ScreenShareError error, dalviNo.Interfaces.ICaptureSource source)
		{
			Error = error;
			Source = source;
		}

		public ScreenShareEventArgs(ScreenShareError error) : this(error, null)
		{
		}
		
		public ScreenShareError Error {get;set;}
		public dalviNo.Interfaces.ICaptureSource Source {get;set;}
	}
}
