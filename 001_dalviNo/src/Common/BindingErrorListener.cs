/*
 * Forwards WPF data-binding errors to a callback by registering itself on the binding trace source
 * when constructed.
 */
using System;
using System.Diagnostics;

namespace dalviNo.Common;

public class BindingErrorListener : TraceListener
{
	private readonly Action<string> m_errorHandler;

	public BindingErrorListener(Action<string> errorHandler)
	{
		m_errorHandler = errorHandler;
		PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
		PresentationTraceSources.DataBindingSource.Listeners.Add(this);
	}

	public override void WriteLine(string message)
	{
		m_errorHandler?.Invoke(message);
	}

	/// <summary>
	/// Ignored, so only WriteLine text reaches the handler.
	/// </summary>
	public override void Write(string message)
	{
	}
}
