/*
 * Turns mouse and keyboard input from a window into device input events and sends them to the
 * device in batches from a background task. Each input method builds one event type or the other
 * depending on the device's composer mode: a ContentInputEvent carrying the app id and output
 * selection, or a WindowInputEvent carrying the window id. The events go into a shared concurrent
 * queue. StartMouseAndKeyboardEventHandling creates that queue and the sending task, and it must
 * run before any input method, because those methods enqueue without a null check.
 * StopMouseAndKeyboardEventHandling cancels the task, waits for it to finish and clears the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;
using dalviNo.Models.Communication;
using dalviNo.Models.KeyMapping;

namespace dalviNo.Models.RallaRen.WindowHandlers;

/// <summary>
/// Two flags record whether the user is physically holding Shift or AltGr. PreviewKeyDown and
/// PreviewKeyUp set them, and TextInput reads them so it does not add its own modifier press and
/// release on top of the user's.
/// </summary>
public class MelnotroWindowHandler
{
    /// <summary>
    /// Supplies the composer-mode switch, the SupportsAuthentication gate for keyboard input, and
    /// the Commands object that the sending loop uses to transmit batches.
    /// </summary>
    private readonly Device m_device;
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The long-running task that drains the queue. It is null before the first start and again
    /// after a stop, which is how the stop method recognises that nothing is running.
    /// </summary>
    private Task m_sendEventsToMelnotroTask;
    /// <summary>
    /// Created anew on each start. Cancelling it ends the sending loop at the top of its next pass.
    /// </summary>
    private CancellationTokenSource m_cts;
    /// <summary>
    /// Written by the input methods on the caller's thread and read by the sending task, which is
    /// why a concurrent queue is used. Items are typed as object but are cast to IInputEvent when
    /// dequeued.
    /// </summary>
    private ConcurrentQueue<object> m_mouseOrKeyboardEventQueue;
    /// <summary>
    /// Set to true when either Shift key goes down and cleared when either goes up. One flag serves
    /// both keys, so releasing one Shift clears it even if the other is still held.
    /// </summary>
    private bool m_shiftPressed;
    /// <summary>
    /// Only the right Alt key is tracked, because TextInput adds RALT, never LALT, when a character
    /// needs the Alt modifier.
    /// </summary>
    private bool m_rAltPressed;

    public MelnotroWindowHandler(Device device) => m_device = device;

    /// <summary>
    /// Enqueues a mouse event with button code 1 at the absolute position. The composer-mode check
    /// is made at enqueue time, so the event type is fixed when the event is queued, not when it is
    /// sent.
    /// </summary>
    public virtual void ClickDown(ulong appId, MelnotroOutput outputSelection, byte windowId, InputPosition position)
    {
        m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
            ? new WindowInputEvent(windowId, InputEventAction.Mouse, (ushort)1,
                position.AbsoluteX,
                position.AbsoluteY)
            : new ContentInputEvent(appId, outputSelection, InputEventAction.Mouse, (ushort)1,
                position.AbsoluteX,
                position.AbsoluteY));
    }

    /// <summary>
    /// Same as ClickDown except that it uses button code 2.
    /// </summary>
    public virtual void ClickUp(ulong appId, MelnotroOutput outputSelection, byte windowId, InputPosition position)
    {
        m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
            ? new WindowInputEvent(windowId, InputEventAction.Mouse, (ushort)2,
                position.AbsoluteX,
                position.AbsoluteY)
            : new ContentInputEvent(appId, outputSelection, InputEventAction.Mouse, (ushort)2,
                position.AbsoluteX,
                position.AbsoluteY));
    }

    /// <summary>
    /// Enqueues a mouse event with code 0 at the absolute position. A stream of these between a
    /// ClickDown and a ClickUp is what the device receives for a drag.
    /// </summary>
    public virtual void MovePointer(ulong appId, MelnotroOutput outputSelection, byte windowId, InputPosition position,
        bool clickActive = false)
    {
        m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
            ? new WindowInputEvent(windowId, InputEventAction.Mouse, (ushort)0,
                position.AbsoluteX,
                position.AbsoluteY)
            : new ContentInputEvent(appId, outputSelection, InputEventAction.Mouse, (ushort)0,
                position.AbsoluteX,
                position.AbsoluteY));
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
    /// Maps one piece of text to key events by searching the current key map three times, in a
    /// fixed order: the plain Key value, then ShiftModifier, then AltModifier. The first entry that
    /// matches wins. For example, if "A" matches only a ShiftModifier entry and Shift is not held,
    /// four events are queued: LSHIFT press, key Memory, key Release, LSHIFT release. Text that no
    /// entry matches is dropped without a log.
    /// </summary>
    public virtual void TextInput(ulong appId, MelnotroOutput outputSelection, byte windowId, string text)
    {
        // Null or empty text and devices without authentication support produce no events.
        if (string.IsNullOrEmpty(text)) return;
        if (!m_device.SupportsAuthentication) return;

        // The map is fetched on every call, so a change to the key map applies to the next
        // character.
        var map = KeyMapBase.GetKeyMap(null);
        // The whole string is compared with each entry, so text longer than one character is sent
        // only if a map entry equals it exactly.
        var key = map.Keys.FirstOrDefault(x => x.Key == text);
        if (key != null)
        {
            KeyboardHitAndRelease(appId, outputSelection, windowId, key.KeyCode);
            return;
        }

        // If we get here we need to hit Shift+key
        key = map.Keys.FirstOrDefault(x => x.ShiftModifier == text);
        // Shift is added only when the text did not already match an unshifted key.
        if (key != null)
        {
            // Add shift hit
            if (!m_shiftPressed)
            {
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Press, map.LSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Press, map.LSHIFT));
            }

            // Hit key
            KeyboardHitAndRelease(appId, outputSelection, windowId, key.KeyCode);

            // Add shift release
            if (!m_shiftPressed)
            {
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.LSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.LSHIFT));
            }

            // Returning here keeps a character that matches both a ShiftModifier and an
            // AltModifier entry from being typed twice.
            return;
        }

        // If we get here we need to hit AltGr+key
        key = map.Keys.FirstOrDefault(x => x.AltModifier == text);
        // This is the last lookup, so a miss here ends the method without queuing anything.
        if (key == null) return;
        {
            // Add AltGr hit
            if (!m_rAltPressed)
            {
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Press, map.RALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Press, map.RALT));
            }

            // Hit key
            KeyboardHitAndRelease(appId, outputSelection, windowId, key.KeyCode);

            // Add AltGr release
            if (!m_rAltPressed)
            {
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.RALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.RALT));
            }
        }
    }

    /// <summary>
    /// Queues the Memory event and the Release event for one key code back to back. Because a batch
    /// takes up to 16 consecutive items, the pair normally goes out together, though it can be
    /// split across two batches if it falls on the boundary.
    /// </summary>
    private void KeyboardHitAndRelease(ulong appId, MelnotroOutput outputSelection, byte windowId, ushort keyCode)
    {
        m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
            ? new WindowInputEvent(windowId, InputEventAction.Memory, keyCode)
            : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, keyCode));
        m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
            ? new WindowInputEvent(windowId, InputEventAction.Release, keyCode)
            : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, keyCode));
    }

    /// <summary>
    /// Forwards a fixed set of navigation, editing and modifier keys as Memory events and marks
    /// them handled. Any other key leaves Handled false, so WPF keeps routing it. Printable
    /// characters therefore reach the device through TextInput rather than here.
    /// </summary>
    public void PreviewKeyDown(ulong appId, MelnotroOutput outputSelection, byte windowId, ref KeyEventArgs args)
    {
        // Without authentication support no key event is queued and Handled stays false, so the
        // key behaves as it would with no handler.
        if (!m_device.SupportsAuthentication) return;

        var map = KeyMapBase.GetKeyMap(null);
        switch (args.Key)
        {
            // Left Alt is forwarded but not tracked, because TextInput never adds LALT.
            case Key.LeftAlt:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.LALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.LALT));
                args.Handled = true;
                break;
            // Recording that right Alt is down stops TextInput from wrapping characters in an
            // extra RALT press and release while the user holds it.
            case Key.RightAlt:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.RALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.RALT));
                m_rAltPressed = true;
                args.Handled = true;
                break;
            case Key.Left:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.LEFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.LEFT));
                args.Handled = true;
                break;
            case Key.Right:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.RIGHT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.RIGHT));
                args.Handled = true;
                break;
            case Key.Up:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.UP)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.UP));
                args.Handled = true;
                break;
            case Key.Down:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.DOWN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.DOWN));
                args.Handled = true;
                break;
            case Key.Escape:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.ESC)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.ESC));
                args.Handled = true;
                break;
            case Key.Tab:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.TAB)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.TAB));
                args.Handled = true;
                break;
            case Key.Return:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.RETURN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.RETURN));
                args.Handled = true;
                break;
            case Key.Back:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.BACK)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.BACK));
                args.Handled = true;
                break;
            case Key.PageUp:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.PAGEUP)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.PAGEUP));
                args.Handled = true;
                break;
            case Key.PageDown:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.PAGEDOWN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.PAGEDOWN));
                args.Handled = true;
                break;
            case Key.End:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.END)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.END));
                args.Handled = true;
                break;
            case Key.Home:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.HOME)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.HOME));
                args.Handled = true;
                break;
            case Key.Insert:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.INS)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.INS));
                args.Handled = true;
                break;
            case Key.Delete:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.DEL)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.DEL));
                args.Handled = true;
                break;
            // Either Shift key sets the shared flag, so TextInput's Shift wrapping is skipped for
            // as long as the user holds Shift.
            case Key.LeftShift:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.LSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.LSHIFT));
                m_shiftPressed = true;
                args.Handled = true;
                break;
            case Key.RightShift:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Memory, map.RSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Memory, map.RSHIFT));
                m_shiftPressed = true;
                args.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Mirrors PreviewKeyDown for the same keys. It queues Release events and clears the modifier
    /// flags, so every Memory event the down handler sent is matched by a Release for that key
    /// code.
    /// </summary>
    public void PreviewKeyUp(ulong appId, MelnotroOutput outputSelection, byte windowId, ref KeyEventArgs args)
    {
        // This uses the same gate as the key-down path, so releases are skipped in exactly the
        // cases where presses were skipped.
        if (!m_device.SupportsAuthentication) return;

        var map = KeyMapBase.GetKeyMap(null);
        switch (args.Key)
        {
            case Key.LeftAlt:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.LALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.LALT));
                args.Handled = true;
                break;
            case Key.RightAlt:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.RALT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.RALT));
                // Clearing the flag lets TextInput resume adding its own RALT press and release
                // around Alt characters.
                m_rAltPressed = false;
                args.Handled = true;
                break;
            case Key.Left:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.LEFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.LEFT));
                args.Handled = true;
                break;
            case Key.Right:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.RIGHT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.RIGHT));
                args.Handled = true;
                break;
            case Key.Up:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.UP)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.UP));
                args.Handled = true;
                break;
            case Key.Down:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.DOWN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.DOWN));
                args.Handled = true;
                break;
            case Key.Escape:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.ESC)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.ESC));
                args.Handled = true;
                break;
            case Key.Tab:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.TAB)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.TAB));
                args.Handled = true;
                break;
            case Key.Return:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.RETURN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.RETURN));
                args.Handled = true;
                break;
            case Key.Back:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.BACK)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.BACK));
                args.Handled = true;
                break;
            case Key.PageUp:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.PAGEUP)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.PAGEUP));
                args.Handled = true;
                break;
            case Key.PageDown:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.PAGEDOWN)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.PAGEDOWN));
                args.Handled = true;
                break;
            case Key.End:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.END)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.END));
                args.Handled = true;
                break;
            case Key.Home:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.HOME)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.HOME));
                args.Handled = true;
                break;
            case Key.Insert:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.INS)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.INS));
                args.Handled = true;
                break;
            case Key.Delete:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.DEL)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.DEL));
                args.Handled = true;
                break;
            case Key.LeftShift:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.LSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.LSHIFT));
                // Either Shift release clears the shared flag, so after this TextInput adds its
                // own LSHIFT again for shifted characters.
                m_shiftPressed = false;
                args.Handled = true;
                break;
            case Key.RightShift:
                m_mouseOrKeyboardEventQueue.Enqueue(!m_device.IsComposerMode
                    ? new WindowInputEvent(windowId, InputEventAction.Release, map.RSHIFT)
                    : new ContentInputEvent(appId, outputSelection, InputEventAction.Release, map.RSHIFT));
                m_shiftPressed = false;
                args.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The token source and the queue are created before the task starts, so the loop sees a
    /// non-null queue and a live token on its first pass. LongRunning asks the scheduler for a
    /// dedicated thread, which suits a loop that sleeps rather than returning.
    /// </summary>
    public void StartMouseAndKeyboardEventHandling()
    {
        m_cts = new CancellationTokenSource();
        m_mouseOrKeyboardEventQueue = new ConcurrentQueue<object>();
        m_sendEventsToMelnotroTask = Task.Factory.StartNew(
            () => { HandleKeyoardAndMouseEvents(m_cts.Token); }, m_cts.Token, TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Does nothing if handling was never started or has already been stopped. Otherwise it
    /// cancels, waits until the task has finished, and then clears the fields, so the loop never
    /// sees the queue set to null while it is dequeuing.
    /// </summary>
    public void StopMouseAndKeyboardEventHandling()
    {
        if (m_sendEventsToMelnotroTask == null) return;
        // Cancellation is checked only at the top of each loop pass. Events still queued at that
        // point are not sent and are discarded when the queue is cleared below.
        m_cts.Cancel();
        // Spins on the calling thread until the task reports completion, which takes at most one
        // sleep plus one send.
        do
        {
        } while (!m_sendEventsToMelnotroTask.IsCompleted && !m_sendEventsToMelnotroTask.IsCanceled);

        // After this point the input methods need a new start before they can enqueue again.
        m_sendEventsToMelnotroTask = null;
        m_mouseOrKeyboardEventQueue = null;
        m_cts = null;
    }

    /// <summary>
    /// Each pass drains up to 16 queued events into one batch, sends it with a single command, then
    /// sleeps 10 ms. For example, 40 queued events go out as 16, 16 and 8, with the last batch sent
    /// at least 20 ms after the first. Because the sleep runs on every pass, an idle loop polls the
    /// queue about every 10 ms.
    /// </summary>
    protected virtual void HandleKeyoardAndMouseEvents(CancellationToken token)
    {
        const string method = "MelnotroWindowHandler.HandleKeyoardAndMouseEvents";

        // The loop ends when cancellation is requested or when the queue field is null.
        while (!token.IsCancellationRequested && m_mouseOrKeyboardEventQueue != null)
        {
            // A new list is built on each pass, so a batch never carries events over from the
            // previous send.
            var inputEvents = new List<IInputEvent>();
            while (inputEvents.Count < 16 && m_mouseOrKeyboardEventQueue.TryDequeue(out var queuedEvent))
            {
                // The cast requires every queued object to implement IInputEvent; any other type
                // would throw here and end the task.
                inputEvents.Add((IInputEvent)queuedEvent);
            }

            if (inputEvents.Count > 0)
            {
                // Composer mode is checked again when the batch is sent and chooses between the
                // app command and the window command for the whole batch.
                var result = m_device.IsComposerMode
                    ? m_device.Commands.SendAppMultipleEvents(m_device, inputEvents.ToArray())
                    : m_device.Commands.SendMultipleEvents(m_device, inputEvents.ToArray());

                // A failed batch is logged with its size and the translated error, and is not
                // retried. Its events are lost, and the loop carries on with the next batch.
                if (result != CommResults.Ok)
                {
                    m_logger.Error($"{method}: Failed to send {inputEvents.Count} keyboard/mouse events (Error: {Communicator.GetError(result)})");
                }
            }

            // This fixed delay follows every pass, sent or empty, and limits throughput to about
            // 16 events per 10 ms.
            Thread.Sleep(TimeSpan.FromMilliseconds(10));
        }
    }
}
