using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using dalviNo.Helper;
using dalviNo.Interfaces;

namespace dalviNo.Models.ScreenSharing
{
    internal class Touchback
    {
        // NOTE: repeated listen breaks mechanism of pinging and touch emulation!, don't change this port for now.
        private const int PUSHBACK_PORT = 0xC6EA;

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Device m_device;

        /// <summary>
        /// Add all listeners to a new instance of Touchback. Note, that this isn't really a singleton, since the constructor is still public.
        /// But there is only one instance of this class used in the entire application.
        /// </summary>
        private readonly List<TcpListener> m_allListeners = new List<TcpListener>();

        private readonly TouchController m_touchCont;
        private bool m_isRunning;

        private bool m_convertTouchToMouseEvents;
        private PositionConverter m_positionConverter;
        private Point m_prevTouchPosition;
        private ICaptureSource m_captureSource;
        private IntPtr m_hwnd = IntPtr.Zero;

        private int m_lastMouseX;
        private int m_lastMouseY;
        private DateTime m_lastMouseDown;
        private int m_lastMouseDown_X;
        private int m_lastMouseDown_Y;

        public bool IsPaused { get; set; }

        public ICaptureSource Source
        {
            get => m_captureSource;
            set
            {
                m_captureSource = value;
                m_touchCont.CaptureSource = m_captureSource;
                m_positionConverter = new PositionConverter(m_device.Supports4K, m_captureSource);

                if (m_captureSource is WindowSource)
                {
                    m_hwnd = (m_captureSource as WindowSource).Hwnd;
                }
                else
                {
                    m_hwnd = IntPtr.Zero;
                }
            }
        }

        public Touchback (Device newDevice)
        {
            ///This enables the new device for listening to touch events
            m_device = newDevice;
            m_touchCont = new TouchController();
        }

        public bool StartListeners ()
        {
            var locFunctionName = $"{nameof(Touchback)}.{nameof(StartListeners)}";
            //Collect all network interfaces
            foreach (var interfaceAddress in NetworkHelper.GetNetworkInterfaceAddresses(null))
            {
                try
                {
                    var locListener = new TcpListener(interfaceAddress, PUSHBACK_PORT);
                    locListener.Start();
                    locListener.BeginAcceptSocket(AcceptCallback, locListener);
                    m_logger.Info($"{locFunctionName}: Listening started on {locListener.LocalEndpoint}");
                    m_allListeners.Add(locListener);
                }
                catch (Exception ex)
                {
                    m_logger.Error(ex, $"{locFunctionName}: Unable to initialize and start listening on {interfaceAddress}");
                }
            }

            IsPaused = false;
            m_isRunning = m_allListeners.Count > 0;
            return m_isRunning;
        }

        public void StopListeners ()
        {
            //See AcceptCallback for further info
            m_isRunning = false;
            IsPaused = false;

            foreach (var listener in m_allListeners)
            {
                listener.Stop();
            }
        }

        public void AcceptCallback (IAsyncResult ar)
        {
            var locFunctionName = $"{nameof(Touchback)}.{nameof(AcceptCallback)}";
            //There is a callback for each listener
            var listener = (TcpListener)ar.AsyncState;

            EndPoint localEP = null;
            try
            {
                localEP = listener.LocalEndpoint;
            }
            catch (Exception)
            {
                // ignored
            }

            //Everything to receive is now handled. Wait for new connections        
            if (m_isRunning)
            {
                //Start new thread for handling new connection and begin to wait for new connections
                Task.Factory
                    .StartNew(HandleTouchEvents, ar, CancellationToken.None,
                        TaskCreationOptions.LongRunning, TaskScheduler.Default)
                    .ContinueWith(
                        _ =>
                        {
                            //Stop this listener, this also stops listening if the interface has changed (connection disappeared or new connection found)
                            try
                            {
                                listener.Stop();
                            }
                            catch (System.Exception ex)
                            {
                                m_logger.Error(ex, $"{locFunctionName}: Error while stopping listener");
                            }
                            m_logger.Info($"{locFunctionName}: Listening stopped on " + (localEP != null ? $"{localEP}" : "disposed listener"));
                        });
            }
            else
            {
                m_logger.Info($"{locFunctionName}: Listening stopped on " + (localEP != null ? $"{localEP}" : "disposed listener"));
            }
        }

        private void HandleTouchEvents (object param)
        {
            var locFunctionName = $"{nameof(Touchback)}.{nameof(HandleTouchEvents)}";
            var locAsyncResult = param as IAsyncResult;

            var locListener = locAsyncResult.AsyncState as TcpListener;
            Socket locSocket = null;
            EndPoint localEP = null;
            EndPoint remoteEP = null;

            var locBuffer = new byte[255];

            try
            {
                localEP = locListener.LocalEndpoint;
            }
            catch(Exception)
            {
                //ignored
            }

            try
            {
                //Accept the connection request
                locSocket = locListener.EndAcceptSocket(locAsyncResult);
                remoteEP = locSocket.RemoteEndPoint;
                m_logger.Info($"{locFunctionName}: Connection accepted on {localEP} from {remoteEP}");

                //Start incoming data receival, so that we can start receiving PushBack data
                if (m_device.SupportsTouchEvents)
                {
                    if (m_touchCont.Initialized)
                    {
                        m_logger.Info($"{locFunctionName}: Touch supported");
                        m_convertTouchToMouseEvents = false;
                    }
                    else
                    {
                        m_convertTouchToMouseEvents = true;
                    }
                    var locVersionStr = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString();
                    //'2.2.1' is the lowest accepted software version by the Melnotro Pro
                    if (locVersionStr?.CompareTo("2.2.1") < 0)
                        locVersionStr = "2.2.1";

                    var versionStrBytes = Encoding.UTF8.GetBytes(locVersionStr);
                    // header length = appId (1) + datatype (1) + length (2)
                    // control message with version info:
                    //   appId | dataType | length | accessNeg | length |     string
                    //   0x08 |     0x00 | 0x0001 |      0x00 | 0x0006 | version
                    var locBufferSend = new byte[1+1+2+1+2+versionStrBytes.Length];
                    locBufferSend[0] = 0x08; // appID CONTROL DATA
                    locBufferSend[1] = 0x00; // access negotiation
                    locBufferSend[2] = 0x00;                              // length (size of string, MSB)
                    locBufferSend[3] = (byte)(2+versionStrBytes.Length);  // length (size of string + dataype, LSB)
                    locBufferSend[4] = 0x00;                              // type appinfo (string value, MSB)
                    locBufferSend[5] = (byte)(versionStrBytes.Length);    // type appinfo (string value, LSB)
                    Array.Copy(versionStrBytes, 0, locBufferSend, 6, versionStrBytes.Length);
                    m_logger.Info($"{locFunctionName}: Sending app ID 0x00 with version {locVersionStr} to device for touch event detection");
                    locSocket.Send(locBufferSend);
                }

                ///////////////////////////////
                // Polling loop to receive further events or waiting until Touchback gets closed.
                while (m_isRunning)
                {
                    //In any case -> Wait for new event or until all treads gets closed
                    while (locSocket.Available == 0 && m_isRunning)
                    {
                        //Readable with no data means the remote side closed the connection
                        if (locSocket.Poll(0, SelectMode.SelectRead) && locSocket.Available == 0)
                            break;
                        //Sleep for 3 ms | TCP packet delta should be 1-3ms on a 100mbits connection
                        Thread.Sleep(3);
                    }

                    //Read 5c touch and key events
                    var locReadBytes = locSocket.Receive(locBuffer);
                    if (locReadBytes == 0)
                        break;
                    if (!IsPaused && Source != null && !(Source is StaticImageSource))
                    {
                        var locIsPointer = false; // HID pointer (touchpad)
                        var locIsTouch = false;   // touch event

                        // melnotro generic event description (regardless of what type of event it is):
                        //     offset | length                            | description
                        // -----------+-------------------------+---------------------
                        //        0x0 |           0x1 (1 byte)  | appID
                        //        0x1 |           0x1 (1 byte)  | access negotiation
                        //      0x2-3 |          0x2 (2 bytes)  | data length
                        //        0x4 |           0x1 (1 byte)  | type
                        //      0x5-n | n = 0x4+data length (n) | data

                        // HID: * 5c : Key Press & Release, or Single Key Press 
                        //        offset | length | description
                        //        -------------------------------------------
                        //           0x0 |    0x1   |  appID
                        //           0x1 |    0x1   |  access negotiation
                        //         0x2-3 |    0x2   |  data length
                        //           0x4 |    0x1   |  type
                        //             5 |    1     |  key (0-225) //0x05: Keypress
                        //             6 |    1     |  modifier (+-char)
                        //             7 |    1     |  state -> 0 = false | 1 = true

                        // // Key Release ( part of 5c should not be used alone )

                        // HID: * 15 : Key Release Only 
                        //    offset | length | description
                        //    -------------------------------------------
                        //       0x0 |    0x1 |  appID
                        //       0x1 |    0x1 |  access negotiation
                        //     0x2-3 |    0x2 |  data length
                        //       0x4 |    0x1 |  type
                        //       0x5 |    1 |  key (0-225) //0x05: Keypress

                        // HID: * 13 : Move Mouse (relative)
                        //    offset | length | description
                        //    -------------------------------------------
                        //       0x0 |    0x1 |  appID
                        //       0x1 |    0x1 |  access negotiation
                        //     0x2-3 |    0x2 |  data length
                        //       0x4 |    0x1 |  type
                        //       0x5 |    1 |  dx high byte
                        //       0x6 |    1 |  dx low byte
                        //       0x7 |    1 |  dy high byte
                        //       0x8 |    1 |  dy low byte

                        // HID: * 25 : Mouse button press or release 
                        //    offset | length | description
                        //    -------------------------------------------
                        //       0x0 |    0x1 |  appID
                        //       0x1 |    0x1 |  access negotiation
                        //     0x2-3 |    0x2 |  data length
                        //       0x4 |    0x1 |  type
                        //         5 |    1     |  button (enum mouse button)
                        //         6 |    1     |  state (pressed or released, bool)

                        // HID: * 25 : Move Mouse (absolute)
                        //    offset | length | description
                        //    -------------------------------------------
                        //       0x0 |    0x1 |  appID
                        //       0x1 |    0x1 |  access negotiation
                        //     0x2-3 |    0x2 |  data length
                        //       0x4 |    0x1 |  type
                        //       0x5 |    1 |  type (0 == Pointer, 1 == Finger)
                        //       0x6 |    1 |  contact identifer high byte
                        //       0x7 |    1 |  contact identifer low byte
                        //         8 |    1     |  x high byte
                        //         9 |    1     |  x low byte
                        //      0xa |    1 |  y high byte
                        //      0xb |    1 |  y low byte
                        //      0xc |    1 |  pressure (0-255)

                        // HID: * 4x : Mouse action
                        var locActionType = (InputEventAction)locBuffer[5];
                        if (locReadBytes >= 17)
                        {
                            if (locActionType == InputEventAction.PointerAbsolute ||
                                m_convertTouchToMouseEvents)
                            {
                                locIsPointer = true;
                            }
                            else
                            {
                                locIsTouch = true;
                            }
                        }
                        else if (locReadBytes >= 12)
                        {
                            locIsPointer = true;
                        }

                        if (locIsPointer || locIsTouch) {
                            if (m_hwnd != IntPtr.Zero && NativeMethods.IsIconic(m_hwnd) && !NativeMethods.ShowWindow(m_hwnd, NativeMethods.SHOW_CMD.RESTORE)) 
                            {
                                m_logger.Warn($"{locFunctionName}: Could not restore minimized window (admin/system window?) -> HID events will not be handle");
                                continue;
                            }
                            if (m_hwnd != IntPtr.Zero && m_hwnd != NativeMethods.GetForegroundWindow()) 
                            {
                                NativeMethods.SetForegroundWindow(m_hwnd);
                                Thread.Sleep(50);
                            }
                            
                            var locEventSize = 4/*header*/ + locBuffer[3]/*payloadLength*/ + 2/*appendix*/;
                            if (locReadBytes > locEventSize)
                            {
                                var locCompleteEvents = locReadBytes / locEventSize;
                                var locIncompleteEventBytes = locReadBytes % locEventSize;
                                if (locIncompleteEventBytes != 0)
                                {
                                    m_logger.Warn(
                                        $"{locFunctionName}: Received multiple events ({locCompleteEvents}), last event incomplete ({locIncompleteEventBytes})");
                                }
                            }

                            if (locIsPointer)
                            {
                                TranslateDataToMouseEvent(locBuffer, locReadBytes, locEventSize);
                            }
                            else
                            {
                                TranslateDataToTouchEvent(locBuffer, locReadBytes, locEventSize);
                            }
                        }
                        else if (m_isRunning)
                        {
                            m_logger.Warn($"{locFunctionName}: Received invalid Event command (Expected at least 12 bytes, received {locReadBytes} bytes) -> Ignored");
                        }
                    }
                }

                locSocket.Close();
                m_logger.Info($"{locFunctionName}: Connection from {remoteEP} closed");
            }
            catch(Exception ex)
            {
                m_logger.Error(ex, $"{locFunctionName}: Unexpected error occurred -> Pushback stopped");
                if (locSocket != null && remoteEP != null)
                {
                    try
                    {
                        locSocket.Close();
                        m_logger.Info($"{locFunctionName}: Connection from {remoteEP} closed");
                    }
                    catch(Exception ex2)
                    {
                        m_logger.Error(ex2, $"{locFunctionName}: Error while closing socket from {remoteEP}");
                    }
                }
            }

            //if the touchCont was initialized we must stop sending touch down messages after a client disconnection
            if (m_touchCont != null && (m_touchCont.Initialized && !m_touchCont.StopHoldTask))
            {
                m_touchCont.StopHoldTask = true;
            }

            //Stop -> Listener stops after all devices stopped
        }

        private void TranslateDataToMouseEvent (byte[] recvBuffer, int readBytes, int cmdLength)
        {
            var locFunctionName = $"{nameof(Touchback)}.{nameof(TranslateDataToMouseEvent)}";

            //HID: Only one event is allowed for each send, but we must check, if this is true
            while (readBytes >= cmdLength)
            {
                var locContactIdentifier = (recvBuffer[6] << 8) + recvBuffer[7];
                var locSenseXY = new Point((recvBuffer[8] << 8) + recvBuffer[9], (recvBuffer[10] << 8) + recvBuffer[11]);
                var locRealXY = m_positionConverter.ConvertMelnotroToVirtualScreen(locSenseXY);
                var locValidMouseDragging = false;

                // The Melnotro Pro may send us touch event data (action type 5 to 8) from its HID device.
                // We should rest these types from being mouse events, especially since 0/6 and 1/8 are exactly the same values
                if (m_convertTouchToMouseEvents)
                {
                    if (recvBuffer[5] == 5 || recvBuffer[5] == 6 || recvBuffer[5] == 7 || recvBuffer[5] == 8)
                    {
                        if (locContactIdentifier == 0)
                        {
                            var now = DateTime.Now;

                            //Seems to be first finger??? -> Controlls mouse
                            switch ((InputEventAction)recvBuffer[5])
                            {
                                case InputEventAction.TouchDown:
                                    if (now - m_lastMouseDown <= new TimeSpan(0, 0, 0, 0, 300)
                                        && Math.Abs(locRealXY.X - m_lastMouseDown_X) < 20
                                        && Math.Abs(locRealXY.Y - m_lastMouseDown_Y) < 20)
                                    {
                                        //Avoid map to left click into double click under Marec 2 it touch XY position very quickly (in ms) is not allow in most applications
                                        //Avoid micro movement during normal click map it into double click. It only accept small movement.
                                        locRealXY.X = m_lastMouseDown_X;
                                        locRealXY.Y = m_lastMouseDown_Y;
                                    }
                                    else
                                    {
                                        m_lastMouseDown_X = locRealXY.X;
                                        m_lastMouseDown_Y = locRealXY.Y;
                                    }
                                    m_lastMouseDown = now;
                                    m_lastMouseX = locRealXY.X;
                                    m_lastMouseY = locRealXY.Y;
                                    locContactIdentifier = 1;
                                    break;
                                case InputEventAction.TouchUp:
                                case InputEventAction.TouchCancel:
                                    locRealXY.X = m_lastMouseX;
                                    locRealXY.Y = m_lastMouseY;
                                    locContactIdentifier = 2;
                                    break;
                                case InputEventAction.TouchMotion:
                                    locContactIdentifier = 0; //No mouse clicking
                                    m_lastMouseX = locRealXY.X;
                                    m_lastMouseY = locRealXY.Y;
                                    break;
                            }
                            recvBuffer[5] = (byte)InputEventAction.PointerAbsolute;
                        }
                        else
                        {
                            locValidMouseDragging = true;
                        }
                    }
                }

                if (!locValidMouseDragging)
                {
                    switch ((InputEventAction)recvBuffer[5])
                    {
                        case InputEventAction.PointerAbsolute:
                            //Only move mouse if we are about to send a left click or if coordinates are valid for this screen
                            if (m_positionConverter.IsPointWithinCaptureSource(locRealXY.X, locRealXY.Y))
                            {
                                Mouse.Move(locRealXY.X, locRealXY.Y);
                                switch (locContactIdentifier)
                                {
                                    case 1:
                                        Mouse.ButtonDown(Mouse.MouseKeys.Left);
                                        break;
                                    case 2:
                                        Mouse.ButtonUp(Mouse.MouseKeys.Left);
                                        break;
                                }
                            }
                            break;
                        default:
                            m_logger.Warn($"{locFunctionName}: Unsupported mouse event action received (0x{recvBuffer[5]:X2}) -> Ignored");
                            break;
                    }
                }

                if (readBytes > cmdLength)
                {
                    readBytes -= cmdLength; //We have remaining bytes received already -> Parse again (loop)
                    Array.Copy(recvBuffer, cmdLength, recvBuffer, 0, readBytes);
                }
                else
                {
                    readBytes = 0;
                }
            }
        }

        private void TranslateDataToTouchEvent (byte[] recvBuffer, int readBytes, int cmdLength)
        {
            if (m_touchCont.Initialized)
            {
                var locFunctionName = $"{nameof(Touchback)}.{nameof(TranslateDataToTouchEvent)}";
                //HID: Only one event is allowed for each send, but we must check, if this is true
                while (readBytes >= cmdLength)
                {
                    var locContactIdentifier = unchecked((uint)(recvBuffer[6] << 8) + recvBuffer[7] + 1); // +1 because zero is not allowed
                    var locSenseXY =
                        new Point((recvBuffer[8] << 8) + recvBuffer[9], (recvBuffer[10] << 8) + recvBuffer[11]);
                    var locRealXY = m_positionConverter.ConvertMelnotroToVirtualScreen(locSenseXY);

                    //Only send finger events if we are about to send up/cancel or if coordinates are valid for this screen
                    if (m_positionConverter.IsPointWithinCaptureSource(locRealXY.X, locRealXY.Y) || recvBuffer[5] == (byte)InputEventAction.TouchUp || recvBuffer[5] == (byte)InputEventAction.TouchCancel)
                    {
                        switch ((InputEventAction)recvBuffer[5])
                        {
                            case InputEventAction.TouchDown:
                                m_touchCont.TouchDown(locContactIdentifier, locRealXY.X, locRealXY.Y);
                                m_touchCont.StartHoldTask();
                                Mouse.Move(locRealXY.X, locRealXY.Y);
                                m_prevTouchPosition = locRealXY;
                                break;
                            case InputEventAction.TouchMotion:
                                m_touchCont.TouchDrag(locContactIdentifier, locRealXY.X, locRealXY.Y);
                                Mouse.Move(locRealXY.X, locRealXY.Y);
                                m_prevTouchPosition = locRealXY;
                                break;
                            case InputEventAction.TouchUp:
                                m_touchCont.StopHoldTask = true;
                                m_touchCont.TouchUp(locContactIdentifier);
                                Mouse.Move(m_prevTouchPosition.X, m_prevTouchPosition.Y);
                                break;
                                
                            case InputEventAction.TouchCancel:
                                m_touchCont.StopHoldTask = true;
                                m_touchCont.TouchCancel();
                                break;
                            default:
                                m_logger.Warn($"{locFunctionName}: Unsupported touch event action received (0x{recvBuffer[5]:X2}) -> Ignored");
                                break;
                        }
                    }

                    if (readBytes > cmdLength)
                    {
                        readBytes -= cmdLength; //We have remaining bytes received already -> Parse again (loop)
                        Array.Copy(recvBuffer, cmdLength, recvBuffer, 0, readBytes);
                    }
                    else
                    {
                        readBytes = 0;
                    }
                }
            }
        }

        #region Nested type: TransformationData

        private class TransformationData
        {
            public int OffsetX { get; set; }
            public int OffsetY { get; set; }
            public double ScaleRatio { get; set; }
        }

        #endregion

        #region Nested type: InputEventAction

        private enum InputEventAction : byte
        {
            KeyHit = 0,
            KeyTip = 1,
            KeyRelease = 2,
            PointerRelative = 3,
            PointerAbsolute = 4,
            TouchDown = 5,
            TouchMotion = 6,
            TouchUp = 7,
            TouchCancel = 8
        }

        #endregion
    }
}
