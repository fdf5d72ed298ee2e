using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using dalviNo.Helper;
using dalviNo.Interfaces;
using Point = System.Drawing.Point;

namespace dalviNo.Models.ScreenSharing
{
    public class TouchController
    {
        private delegate void DisableWPFTabletSupportDelegate ();

        private static readonly NLog.Logger m_logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly List<NativeMethods.POINTER_TOUCH_INFO> m_activeContacts =
            new List<NativeMethods.POINTER_TOUCH_INFO>();

        private Task m_holdTask;
        private bool m_newTouchDeviceRemoved;

        public TouchController ()
        {
            var locFunctionName = nameof(TouchController);
            try
            {
                Initialized = NativeMethods.InitializeTouchInjection(20, 1);
                if (Initialized)
                {
                    m_logger.Info($"{locFunctionName}: Controller initialized");
                }
                else
                {
                    m_logger.Info($"{locFunctionName}: Not supported");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{locFunctionName}: Failed to initialize");
                Initialized = false;
            }
        }

        public bool Initialized { get; }
        public bool StopHoldTask { get; set; }
        public ICaptureSource CaptureSource { get; set; }

        private void DisableWPFTabletSupport ()
        {
            var devices = Tablet.TabletDevices;

            if (devices.Count > 0)
            {
                //get the Stylus Device
                var inputManagerType = typeof(InputManager);
                var stylusLogic = inputManagerType.InvokeMember("StylusLogic",
                    BindingFlags.NonPublic | BindingFlags.Instance |
                    BindingFlags.GetProperty, null, InputManager.Current, null);
                if (stylusLogic != null)
                {
                    var stylusLogicType = stylusLogic.GetType();

                    //call Tablet Device Remove in a Loop
                    while (devices.Count > 0)
                    {
                        stylusLogicType.InvokeMember("OnTabletRemoved",
                            BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic,
                            null,
                            stylusLogic, new object[] { (uint)0 }
                        );
                    }

                    m_newTouchDeviceRemoved = true;
                }
            }
        }

        public void StartHoldTask ()
        {
            if (Initialized)
            {
                StopHoldTask = false;
                m_holdTask = Task.Run(TouchHold);
            }
        }

        private void FillTouchInfo (ref NativeMethods.POINTER_TOUCH_INFO locContact, uint id, Point pt)
        {
            var bounds = CaptureSource.Bounds;
            var rect = new NativeMethods.RECT
            {
                Left = pt.X - 2 >= bounds.Left ? pt.X - 2 : bounds.Left,
                Right = pt.X + 2 <= bounds.Right ? pt.X + 2 : bounds.Right,
                Top = pt.Y - 2 >= bounds.Top ? pt.Y - 2 : bounds.Top,
                Bottom = pt.Y + 2 <= bounds.Bottom ? pt.Y + 2 : bounds.Bottom
            };

            locContact.pointerInfo.ptPixelLocation.X = pt.X;
            locContact.pointerInfo.ptPixelLocation.Y = pt.Y;
            locContact.pointerInfo.pointerId = id;
            locContact.rcContact = rect;
        }

        public bool TouchDown (uint id, int x, int y)
        {
            var locFunctionName = $"{nameof(TouchController)}.{nameof(TouchDown)} ({id}: {x}, {y})";

            NativeMethods.POINTER_TOUCH_INFO locContact = default;
            var locSuccess = false;
            var lastError = 0;

            lock (m_activeContacts)
            {
                //Check for re-using same ID
                if (m_activeContacts.FindIndex(activeContact => activeContact.pointerInfo.pointerId == id) != -1)
                {
                    m_logger.Warn($"{locFunctionName}: ID already in use -> Ignored");
                    return locSuccess;
                }

                FillTouchInfo(ref locContact, id, new Point(x, y));

                //Pointer is a touch
                locContact.pointerInfo.pointerType = NativeMethods.POINTER_INPUT_TYPE.TOUCH;

                //Pointer is down | in range | in contact
                locContact.pointerInfo.pointerFlags = (NativeMethods.POINTER_FLAGS)(0x00000002 | 0x00000004 | 0x00010000);

                //No extra options
                locContact.touchFlags = NativeMethods.TOUCH_FLAGS.NONE;

                //Must include touchMask | then define either the raw contact area, the raw contact pressure, or both.
                //Just define one raw contact (X | Y)
                locContact.touchMasks = NativeMethods.TOUCH_MASK.CONTACTAREA;

                m_activeContacts.Add(locContact);
                var locContactsArray = m_activeContacts.ToArray();
                m_activeContacts.Remove(locContact);

                locSuccess = InjectTouch(locContactsArray, ref lastError);
                if (locSuccess)
                {
                    //Pointer is updated | in range | in contact
                    locContact.pointerInfo.pointerFlags = (NativeMethods.POINTER_FLAGS)(0x00000002 | 0x00000004 | 0x00020000);
                    m_activeContacts.Add(locContact);
                }
                else
                {
                    m_logger.Error($"{locFunctionName}: Failed ({lastError})");
                }
            }

            return locSuccess;
        }

        public bool TouchDrag (uint id, int x, int y)
        {
            var locFunctionName = $"{nameof(TouchController)}.{nameof(TouchDrag)} ({id}: {x}, {y})";

            NativeMethods.POINTER_TOUCH_INFO locContact;
            var locSuccess = false;
            var lastError = 0;

            lock (m_activeContacts)
            {
                var locContactIndex =
                    m_activeContacts.FindIndex(activeContact => activeContact.pointerInfo.pointerId == id);
                if (locContactIndex == -1)
                {
                    m_logger.Warn($"{locFunctionName}: ID not found -> Ignored");
                    return false;
                }

                locContact = m_activeContacts[locContactIndex];
                m_activeContacts.RemoveAt(locContactIndex);

                FillTouchInfo(ref locContact, id, new Point(x, y));

                m_activeContacts.Add(locContact);
                var locContactsArray = m_activeContacts.ToArray();

                locSuccess = InjectTouch(locContactsArray, ref lastError);
                if (!locSuccess)
                {
                    m_logger.Error($"{locFunctionName}: Failed ({lastError})");
                }
            }

            return locSuccess;
        }

        public bool TouchUp (uint id)
        {
            var locFunctionName = $"{nameof(TouchController)}.{nameof(TouchUp)}";

            NativeMethods.POINTER_TOUCH_INFO locContact;
            var locSuccess = false;
            var lastError = 0;

            lock (m_activeContacts)
            {
                var locContactIndex =
                    m_activeContacts.FindIndex(activeContact => activeContact.pointerInfo.pointerId == id);
                if (locContactIndex == -1)
                {
                    m_logger.Warn($"{locFunctionName} ({id}): ID not found -> Ignored");
                    return false;
                }

                locContact = m_activeContacts[locContactIndex];
                m_activeContacts.RemoveAt(locContactIndex);

                locFunctionName +=
                    $" ({id}: {locContact.pointerInfo.ptPixelLocation.X}, {locContact.pointerInfo.ptPixelLocation.Y})";

                //Pointer is no longer in contact | no longer in range | is sending an "up" message
                locContact.pointerInfo.pointerFlags = NativeMethods.POINTER_FLAGS.UP;

                m_activeContacts.Add(locContact);
                var locContactsArray = m_activeContacts.ToArray();
                m_activeContacts.Remove(locContact);

                locSuccess = InjectTouch(locContactsArray, ref lastError);
                if (!locSuccess)
                {
                    m_logger.Error($"{locFunctionName}: Failed ({lastError})");
                }
            }

            return locSuccess;
        }

        public bool TouchCancel ()
        {
            var locFunctionName = $"{nameof(TouchController)}.{nameof(TouchCancel)}";

            var locSuccess = false;
            var lastError = 0;

            lock (m_activeContacts)
            {
                if (m_activeContacts.Count > 0)
                {
                    var locContactsArray = m_activeContacts.ToArray();
                    m_activeContacts.Clear();

                    for (var i = 0; i < locContactsArray.Length; i++)
                    {
                        //Pointer is cancelled and sends an "up" message
                        locContactsArray[i].pointerInfo.pointerFlags = (NativeMethods.POINTER_FLAGS)0x00000400 | NativeMethods.POINTER_FLAGS.UP;
                    }

                    locSuccess = InjectTouch(locContactsArray, ref lastError);

                    if (!locSuccess)
                    {
                        m_logger.Error($"{locFunctionName}: Failed ({lastError})");
                    }
                }
            }

            return locSuccess;
        }

        private void TouchHold ()
        {
            var locFunctionName = $"{nameof(TouchController)}.{nameof(TouchHold)}";
            var lastError = 0;

            while (!StopHoldTask)
            {
                lock (m_activeContacts)
                {
                    //Touch contacts found -> Send again
                    if (m_activeContacts.Count > 0)
                    {
                        var locMsg = $"{locFunctionName} ({m_activeContacts.Count} contact{(m_activeContacts.Count == 1 ? string.Empty : "s")})";

                        var locContactsArray = m_activeContacts.ToArray();
                        var locSuccess = InjectTouch(locContactsArray, ref lastError);
                        if (!locSuccess)
                        {
                            m_logger.Error($"{locMsg}: Failed ({lastError})");
                        }
                    }
                }

                Thread.Sleep(100);
            }
        }

        private bool InjectTouch (NativeMethods.POINTER_TOUCH_INFO[] contacts, ref int lastError)
        {
            var locSuccess = NativeMethods.InjectTouchInput(contacts.Length, contacts);
            if (!locSuccess)
            {
                lastError = Marshal.GetLastWin32Error();
                //Error ERROR_NOT_READY -> Seems to be an "windows bug" -> Retry work arround
                if (lastError == 21)
                {
                    Thread.Sleep(1);
                    locSuccess = NativeMethods.InjectTouchInput(contacts.Length, contacts);
                    if (!locSuccess)
                    {
                        lastError = Marshal.GetLastWin32Error();
                    }
                }
            }

            //Disable WPF tablet support
            if (!m_newTouchDeviceRemoved)
            {
                Application.Current?.Dispatcher.Invoke(new DisableWPFTabletSupportDelegate(DisableWPFTabletSupport),
                    new object[] { });
            }

            return locSuccess;
        }
    }
}
