/*
 * Turns WPF pointer, key and text input for a window into InputEvent records and sends them to a
 * Device in batches from a background task. The public input methods only enqueue onto a shared
 * ConcurrentQueue, and the loop started by StartMouseAndKeyboardEventHandling drains it, up to 16
 * events per Commands.SendMultipleEvents call. StopMouseAndKeyboardEventHandling cancels and
 * awaits that loop and drops the queue, so enqueuing works only between a Start and the next Stop.
 * Keyboard input is forwarded only when the device reports
 * SupportsGenericMeetingsAndAuthentication, and modifier state from key events decides whether
 * TextInput adds its own modifier strokes.
 */
using Prism.Mvvm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Interop;
using dalviNo.Converters;
using dalviNo.Models.Communication;
using static dalviNo.Models.RallaRen.Constants;

namespace dalviNo.Models.RallaRen
{
    public class MelnotroWindowHandler : BindableBase, IMelnotroWindowHandler
    {
        /// <summary>
        /// Display label for the window type; the protected setter goes through SetProperty, so
        /// bound views are notified only when the value actually changes.
        /// </summary>
        public string Title
        {
            get { return m_title; }
            protected set { SetProperty(ref m_title, value); }
        }

        /// <summary>
        /// The title is derived right away, but no input reaches the device until
        /// StartMouseAndKeyboardEventHandling has created the queue.
        /// </summary>
        public MelnotroWindowHandler(WindowType windowType, Device device)
        {
            SetTitleWithWindowType(windowType);
            m_device = device;
        }

        public void SetTitleWithWindowType(WindowType windowType)
        {
            // The converter turns the enum into its label string using the current culture.
            Title = (string)m_windowTypeToLabelConverter.Convert(windowType, typeof(string), null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Pointer events use action Mouse with a code in the third argument: ClickDown sends 1,
        /// ClickUp sends 2 and MovePointer sends 0, each with the absolute coordinates from
        /// InputPosition.
        /// </summary>
        public virtual void ClickDown(byte windowId, InputPosition position)
        {
            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.Mouse, 1, position.AbsoluteX, position.AbsoluteY));
        }

        public virtual void ClickUp(byte windowId, InputPosition position)
        {
            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.Mouse, 2, position.AbsoluteX, position.AbsoluteY));
        }

        public virtual void MovePointer(byte windowId, InputPosition position, bool clickActive)
        {
            // Every move is queued as code 0 with the current absolute position.
            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.Mouse, 0, position.AbsoluteX, position.AbsoluteY));
        }

        public virtual void ScrollUp(InputPosition position)
        {
        }

        public virtual void ScrollDown(InputPosition position)
        {
        }

        public virtual void ScrollLeft(InputPosition position)
        {
        }

        public virtual void ScrollRight(InputPosition position)
        {
        }

        /// <summary>
        /// Maps a typed string to key strokes by searching the key map three times in order: plain
        /// Key, then ShiftModifier, then AltModifier. The first match wins, and a string found in
        /// none of them is dropped without sending anything. Null or empty text, or a device
        /// without SupportsGenericMeetingsAndAuthentication, also sends nothing.
        /// </summary>
        public virtual void TextInput(byte windowId, string text)
        {
            if (String.IsNullOrEmpty(text) ||
                !m_device.SupportsGenericMeetingsAndAuthentication)
            {
                return;
            }

            dalviNo.Models.KeyMapping.KeyMapBase keyMap = dalviNo.Models.KeyMapping.KeyMapBase.GetKeyMap(null);
            // Comparison is whole-string equality, so the text must equal an entry exactly.
            dalviNo.Models.KeyMapping.KeyData keyData = keyMap.Keys.FirstOrDefault(x => x.Key == text);
            if (keyData != null)
            {
                KeyboardHitAndRelease(windowId, keyData.KeyCode);
            }
            else
            {
                keyData = keyMap.Keys.FirstOrDefault(x => x.ShiftModifier == text);
                if (keyData != null)
                {
                    // Example: if a key's ShiftModifier is "A" and no shift key is held, the queue
                    // gets LSHIFT hold, key press, key release, LSHIFT release. If the user
                    // already holds shift, only the press and release are sent, so the synthetic
                    // release does not lift the user's held modifier on the device.
                    if (!m_shiftPressed)
                    {
                        m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyHold, keyMap.LSHIFT));
                    }
                    KeyboardHitAndRelease(windowId, keyData.KeyCode);
                    if (!m_shiftPressed)
                    {
                        m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.LSHIFT));
                    }
                }
                else
                {
                    keyData = keyMap.Keys.FirstOrDefault(x => x.AltModifier == text);
                    if (keyData != null)
                    {
                        // Same wrapping with RALT, skipped while m_rAltPressed shows right Alt
                        // held; left Alt does not set that flag, so it never suppresses the
                        // synthetic RALT.
                        if (!m_rAltPressed)
                        {
                            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyHold, keyMap.RALT));
                        }
                        KeyboardHitAndRelease(windowId, keyData.KeyCode);
                        if (!m_rAltPressed)
                        {
                            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.RALT));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Press is queued before release so the device receives one complete stroke for the code.
        /// </summary>
        private void KeyboardHitAndRelease(byte windowId, ushort keyCode)
        {
            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyCode));
            m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyCode));
        }

        /// <summary>
        /// Forwards a fixed set of navigation, editing and modifier keys as KeyPress events and
        /// marks each Handled so WPF routes it no further. Keys outside this list are not forwarded
        /// here and stay unhandled.
        /// </summary>
        public void PreviewKeyDown(byte windowId, ref KeyEventArgs args)
        {
            if (!m_device.SupportsGenericMeetingsAndAuthentication)
            {
                return;
            }

            dalviNo.Models.KeyMapping.KeyMapBase keyMap = dalviNo.Models.KeyMapping.KeyMapBase.GetKeyMap(null);
            switch(args.Key)
            {
                case Key.Back:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.BACK));
                    args.Handled = true;
                    break;
                case Key.Tab:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.TAB));
                    args.Handled = true;
                    break;
                case Key.Return:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.RETURN));
                    args.Handled = true;
                    break;
                case Key.Escape:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.ESC));
                    args.Handled = true;
                    break;
                case Key.Prior:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.PAGEUP));
                    args.Handled = true;
                    break;
                case Key.Next:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.PAGEDOWN));
                    args.Handled = true;
                    break;
                case Key.End:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.END));
                    args.Handled = true;
                    break;
                case Key.Home:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.HOME));
                    args.Handled = true;
                    break;
                case Key.Left:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.LEFT));
                    args.Handled = true;
                    break;
                case Key.Up:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.UP));
                    args.Handled = true;
                    break;
                case Key.Right:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.RIGHT));
                    args.Handled = true;
                    break;
                case Key.Down:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.DOWN));
                    args.Handled = true;
                    break;
                case Key.Insert:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.INS));
                    args.Handled = true;
                    break;
                case Key.Delete:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.DEL));
                    args.Handled = true;
                    break;
                // Both shift keys set the single m_shiftPressed flag that TextInput checks before
                // adding its own LSHIFT.
                case Key.LeftShift:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.LSHIFT));
                    m_shiftPressed = true;
                    args.Handled = true;
                    break;
                case Key.RightShift:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.RSHIFT));
                    m_shiftPressed = true;
                    args.Handled = true;
                    break;
                // Left Alt is forwarded but leaves m_rAltPressed unchanged; only right Alt affects
                // the RALT wrapping in TextInput.
                case Key.LeftAlt:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.LALT));
                    args.Handled = true;
                    break;
                case Key.RightAlt:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyPress, keyMap.RALT));
                    m_rAltPressed = true;
                    args.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Mirror of PreviewKeyDown that sends KeyRelease for the same keys and clears the flags
        /// set there; both switches must list the same keys so every forwarded press gets a
        /// matching release.
        /// </summary>
        public void PreviewKeyUp(byte windowId, ref KeyEventArgs args)
        {
            if (!m_device.SupportsGenericMeetingsAndAuthentication)
            {
                return;
            }

            dalviNo.Models.KeyMapping.KeyMapBase keyMap = dalviNo.Models.KeyMapping.KeyMapBase.GetKeyMap(null);
            switch(args.Key)
            {
                case Key.Back:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.BACK));
                    args.Handled = true;
                    break;
                case Key.Tab:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.TAB));
                    args.Handled = true;
                    break;
                case Key.Return:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.RETURN));
                    args.Handled = true;
                    break;
                case Key.Escape:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.ESC));
                    args.Handled = true;
                    break;
                case Key.Prior:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.PAGEUP));
                    args.Handled = true;
                    break;
                case Key.Next:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.PAGEDOWN));
                    args.Handled = true;
                    break;
                case Key.End:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.END));
                    args.Handled = true;
                    break;
                case Key.Home:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.HOME));
                    args.Handled = true;
                    break;
                case Key.Left:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.LEFT));
                    args.Handled = true;
                    break;
                case Key.Up:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.UP));
                    args.Handled = true;
                    break;
                case Key.Right:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.RIGHT));
                    args.Handled = true;
                    break;
                case Key.Down:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.DOWN));
                    args.Handled = true;
                    break;
                case Key.Insert:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.INS));
                    args.Handled = true;
                    break;
                case Key.Delete:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.DEL));
                    args.Handled = true;
                    break;
                case Key.LeftShift:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.LSHIFT));
                    // Releasing either shift key clears the shared flag, after which TextInput
                    // again wraps shifted characters in LSHIFT.
                    m_shiftPressed = false;
                    args.Handled = true;
                    break;
                case Key.RightShift:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.RSHIFT));
                    m_shiftPressed = false;
                    args.Handled = true;
                    break;
                case Key.LeftAlt:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.LALT));
                    args.Handled = true;
                    break;
                case Key.RightAlt:
                    m_mouseOrKeyboardEventQueue.Enqueue(new InputEvent(windowId, InputEventAction.KeyRelease, keyMap.RALT));
                    m_rAltPressed = false;
                    args.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Creates a fresh token source and queue on every call, then runs the drain loop as a
        /// LongRunning task, which hints the default scheduler to give it a dedicated thread rather
        /// than a pool thread.
        /// </summary>
        public void StartMouseAndKeyboardEventHandling()
        {
            m_cts = new CancellationTokenSource();
            m_mouseOrKeyboardEventQueue = new ConcurrentQueue<object>();
            // The lambda reads m_cts.Token when the task starts, and the loop reads the queue
            // field on each pass, so both fields must stay set until Stop.
            m_sendEventsToMelnotroTask = Task.Factory.StartNew(() => HandleKeyoardAndMouseEvents(m_cts.Token), m_cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Does nothing if handling was never started. Otherwise it requests cancellation and spins
        /// on the calling thread until the task ends, which can take one pending send plus the 10
        /// ms sleep. Fields are cleared only after the task has ended, and any events still queued
        /// are discarded unsent.
        /// </summary>
        public void StopMouseAndKeyboardEventHandling()
        {
            if (m_sendEventsToMelnotroTask != null)
            {
                m_cts.Cancel();
                while (!m_sendEventsToMelnotroTask.IsCompleted && !m_sendEventsToMelnotroTask.IsCanceled)
                    ;
                m_sendEventsToMelnotroTask = null;
                m_mouseOrKeyboardEventQueue = null;
                m_cts = null;
            }
        }

        /// <summary>
        /// Each pass moves at most 16 events into one batch, sends them in a single call, logs a
        /// failure with the batch size and error text without retrying, then sleeps 10 ms. Example:
        /// 40 queued events go out as 16, 16 and 8 over three passes, roughly 30 ms in total. The
        /// loop ends once cancellation is requested or the queue field is null.
        /// </summary>
        protected virtual void HandleKeyoardAndMouseEvents(CancellationToken token)
        {
            string logTag = $"{nameof(MelnotroWindowHandler)}.{nameof(HandleKeyoardAndMouseEvents)}";
            while (!token.IsCancellationRequested && m_mouseOrKeyboardEventQueue != null)
            {
                var buffContainer = new List<InputEvent>();
                while (buffContainer.Count < 16 &&
                       m_mouseOrKeyboardEventQueue.TryDequeue(out object item))
                {
                    // The cast relies on the queue holding only InputEvent objects; every enqueue
                    // in this class adds one.
                    buffContainer.Add((InputEvent)item);
                }

                if (buffContainer.Count > 0)
                {
                    CommResults commResult = Commands.SendMultipleEvents(m_device, buffContainer.ToArray());
                    if (commResult != CommResults.OK)
                    {
                        m_logger.Error($"{logTag}: Failed to send {buffContainer.Count} keyboard/mouse events (Error: {Communicator.GetError(commResult)})");
                    }
                }

                // The sleep also runs when nothing was sent, so an idle loop wakes every 10 ms and
                // a new event waits at most about that long before sending.
                Thread.Sleep(10);
            }
        }

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly WindowTypeToLabelConverter m_windowTypeToLabelConverter = new WindowTypeToLabelConverter();
        /// <summary>
        /// Target of every send and source of the SupportsGenericMeetingsAndAuthentication check.
        /// </summary>
        private Device m_device;
        private Task m_sendEventsToMelnotroTask;
        private CancellationTokenSource m_cts;
        /// <summary>
        /// Typed as object but filled only with InputEvent; null before Start and after Stop.
        /// </summary>
        private ConcurrentQueue<object> m_mouseOrKeyboardEventQueue;
        /// <summary>
        /// Set by either shift key going down and cleared by either going up; read only by
        /// TextInput.
        /// </summary>
        private bool m_shiftPressed;
        /// <summary>
        /// Tracks right Alt alone; left Alt never touches it.
        /// </summary>
        private bool m_rAltPressed;
        private string m_title;
    }
}
