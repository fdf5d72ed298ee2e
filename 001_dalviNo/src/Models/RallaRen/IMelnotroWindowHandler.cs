/*
 * Contract for a handler that holds a title set from a WindowType and forwards pointer, scroll,
 * text and key input. Clicks, moves, text and key events name a window by byte id, while scrolls
 * take only a position. Key event args are passed by ref.
 */
using System.Windows.Input;

namespace dalviNo.Models.RallaRen {

	public interface IMelnotroWindowHandler {

		string Title {
			get;
		}

		void SetTitleWithWindowType(WindowType windowType);

		void ClickDown(byte windowId, InputPosition position);

		void ClickUp(byte windowId, InputPosition position);

		void MovePointer(byte windowId, InputPosition position, bool clickActive);

		void ScrollUp(InputPosition position);

		void ScrollDown(InputPosition position);

		void ScrollLeft(InputPosition position);

		void ScrollRight(InputPosition position);

		void TextInput(byte windowId, string text);
		void PreviewKeyDown(byte windowId, ref KeyEventArgs args);

		void PreviewKeyUp(byte windowId, ref KeyEventArgs args);

		void StartMouseAndKeyboardEventHandling();

		void StopMouseAndKeyboardEventHandling();
	}

}
