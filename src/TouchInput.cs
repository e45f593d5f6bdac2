/*
 * Hooks the main window's Win32 message procedure and turns gesture, tablet gesture-status and
 * mouse messages into bubbling TouchEventArgs events. A down or gesture begin hit-tests the window
 * and stores the hit element in static s_CapturedObj. Later move, up and gesture messages are
 * raised on that element until an up or gesture end clears it. HandlePointInfo records down, up,
 * current and the last two move positions with timestamps in static fields that are exposed
 * read-only. WM_COPYDATA is passed on to MainWindow.HandleCopyData.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using System.Security.Principal;

namespace PCPreview
{
    public class TouchInput
    {
        /// <summary>
        /// Win32 message ids, plus the GID_ values that appear in GESTUREINFO.dwID and are mapped
        /// by TranslateGesture.
        /// </summary>
        const int WM_GESTURE = 0x0119;
        const int WM_TABLET_QUERYSYSTEMGESTURESTATUS = 0x02CC;
        const int GID_BEGIN = 1;
        const int GID_END = 2;
        const int GID_ZOOM = 3;
        const int GID_PAN = 4;
        const int GID_ROTATE = 5;
        const int GID_TWOFINGERTAP = 6;
        const int GID_ROLLOVER = 7;
        /// <summary>
        /// GC_ values are per-gesture flags read in the context of a GESTURECONFIG dwID, which is
        /// why several share the value 1. Only GC_ROTATE is passed to SetGestureConfig.
        /// </summary>
        const int GC_ALLGESTURES = 0x00000001;
        const int GC_ZOOM = 0x00000001;
        const int GC_ROTATE = 0x00000001;
        const int GC_TWOFINGERTAP = 0x00000001;
        const int GC_ROLLOVER = 0x00000001;
        const int GC_PAN = 0x00000001;
        const int GC_PAN_WITH_SINGLE_FINGER_VERTICALLY = 0x00000002;
        const int GC_PAN_WITH_SINGLE_FINGER_HORIZONTALLY = 0x00000004;
        const int GC_PAN_WITH_GUTTER = 0x00000008;
        const int GC_PAN_WITH_INTERTIA = 0x00000010;

        /// <summary>
        /// Mouse message ids routed to HandleMouse. WM_LBUTTONDBLCLK is also produced internally
        /// when two left downs land close together.
        /// </summary>
        const int WM_LBUTTONDOWN = 0x0201;
        const int WM_LBUTTONUP = 0x0202;
        const int WM_MOUSEMOVE = 0x0200;
        const int WM_RBUTTONDOWN = 0x0204;
        const int WM_RBUTTONUP = 0x0205;
        const int WM_COPYDATA = 0x0004A;

        const int WM_LBUTTONDBLCLK = 0x0203;

        /// <summary>
        /// All position state is static, so every TouchInput instance and any caller of
        /// HandlePointInfo share one set of values.
        /// </summary>
        private static Point m_CurrentPoint = new Point(0, 0);
        private static UInt64 m_CurrentTimestamp = 0;

        private static Point m_DownPoint = new Point(0, 0);
        private static UInt64 m_DownTimestamp = 0;

        private static Point m_UpPoint = new Point(0, 0);
        private static UInt64 m_UpTimestamp = 0;

        /// <summary>
        /// MovePoint1 and MovePoint2 are the previous and latest move samples, and each move shifts
        /// 2 into 1. The difference between them over their timestamps gives the latest motion
        /// step.
        /// </summary>
        private static Point m_MovePoint1 = new Point(0, 0);
        private static UInt64 m_MoveTimestamp1 = 0;

        private static Point m_MovePoint2 = new Point(0, 0);
        private static UInt64 m_MoveTimestamp2 = 0;

        public static Point CurrentPoint { get { return m_CurrentPoint; } }
        public static UInt64 CurrentTimestamp { get { return m_CurrentTimestamp; } }

        public static Point DownPoint { get { return m_DownPoint; } }
        public static UInt64 DownTimestamp { get { return m_DownTimestamp; } }

        public static Point MovePoint1 { get { return m_MovePoint1; } }
        public static UInt64 MoveTimestamp1 { get { return m_MoveTimestamp1; } }

        public static Point MovePoint2 { get { return m_MovePoint2; } }
        public static UInt64 MoveTimestamp2 { get { return m_MoveTimestamp2; } }

        /// <summary>
        /// Reply bits for WM_TABLET_QUERYSYSTEMGESTURESTATUS. WndProc combines press-and-hold off,
        /// flicks off and rotate on.
        /// </summary>
        private const int TABLET_DISABLE_PRESSANDHOLD = 0x00000001;
        private const int TABLET_DISABLE_PENTAPFEEDBACK = 0x00000008;
        private const int TABLET_DISABLE_PENBARRELFEEDBACK = 0x00000010;
        private const int TABLET_DISABLE_TOUCHUIFORCEON = 0x00000100;
        private const int TABLET_DISABLE_TOUCHUIFORCEOFF = 0x00000200;
        private const int TABLET_DISABLE_TOUCHSWITCH = 0x00008000;
        private const int TABLET_DISABLE_FLICKS = 0x00010000;
        private const int TABLET_ENABLE_FLICKSONCONTEXT = 0x00020000;
        private const int TABLET_ENABLE_FLICKLEARNINGMODE = 0x00040000;
        private const int TABLET_DISABLE_SMOOTHSCROLLING = 0x00080000;
        private const int TABLET_DISABLE_FLICKFALLBACKKEYS = 0x00100000;
        private const int TABLET_ENABLE_MULTITOUCHDATA = 0x01000000;
        private const int TABLET_ROTATE_GESTURE_ENABLE = 0x02000000;

        private const Int32 VK_LBUTTON = 1;

        public const int RIM_TYPEMOUSE = 0;
        public const int RIM_TYPEKEYBOARD = 1;
        public const int RIM_TYPEHID = 2;

        /// <summary>
        /// Sequential layout mirrors the native gesture record, and cbSize must be filled in before
        /// GetGestureInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GESTUREINFO
        {
            public uint cbSize;                    // size, in bytes, of this structure (including variable length Args field)
            public uint dwFlags;                   // see GF_* flags
            public uint dwID;                      // gesture ID, see GID_* defines
            public IntPtr hwndTarget;               // HWND of the window targeted by this gesture
            public POINTS ptsLocation;             // current location of this gesture
            public uint dwInstanceID;              // internally used
            public uint dwSequenceID;              // internally used
            public ulong ullArguments;              // arguments for gestures whose arguments fit in ULONGLONG; Valid iff cbExtraArgs==0
            public uint cbExtraArgs;               // size, in bytes, of extra arguments, if any, that accompany this gesture
        }

        /// <summary>
        /// Screen coordinates as signed 16-bit values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINTS
        {
            public Int16 x;
            public Int16 y;
        }

        // Define the datatype for GestureConfig values (ULONG)
        [StructLayout(LayoutKind.Sequential)]
        private struct GESTURECONFIG
        {
            public uint dwID;                      // gesture ID
            public uint dwWant;                    // settings related to gesture ID that are to be turned on
            public uint dwBlock;                   // settings related to gesture ID that are to be turned off
        }

        /// <summary>
        /// A nonzero result means the gesture record was filled in.
        /// </summary>
        [DllImport("User32.dll")]
        private extern static IntPtr GetGestureInfo(IntPtr hGestureInfo, ref GESTUREINFO pGestureInfo);

        [DllImport("User32.dll")]
        private extern static bool CloseGestureInfoHandle(IntPtr hGestureInfo);

        [DllImport("User32.dll")]
        private extern static bool SetGestureConfig(IntPtr hWnd, uint dwReserved, uint cIDs, ref GESTURECONFIG gestureConfig, uint cbSize);

        [DllImport("Kernel32.dll")]
        private extern static IntPtr LoadLibraryA(string fileName);

        [DllImport("Kernel32.dll")]
        private extern static IntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Window whose message hook is installed; it is also the root for hit-testing and
        /// coordinate conversion.
        /// </summary>
        private MainWindow m_TouchWindow;

        /// <summary>
        /// Bubble routing lets ancestors of the hit element also see each touch event.
        /// </summary>
        public static readonly RoutedEvent TouchEvent =
            EventManager.RegisterRoutedEvent("TouchEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TouchInput));

        /// <summary>
        /// Element that receives every event between a down or gesture begin and the matching up or
        /// end; null when nothing is captured.
        /// </summary>
        private static UIElement s_CapturedObj = null;
        /// <summary>
        /// Set on right button down and cleared on any up, so mouse moves in between are reported
        /// as TOUCH_RMOVE.
        /// </summary>
        private static bool s_RButtonDowned = false;

        public TouchInput(MainWindow window)
        {
            s_RButtonDowned = false;

            m_TouchWindow = window;

            // The window needs its native handle already, or HwndSource.FromHwnd returns no source
            // to hook.
            InitTouchWindow();
        }

        private void InitTouchWindow()
        {
            if (m_TouchWindow != null)
            {
                //win8 rotate
                WindowInteropHelper helper = new WindowInteropHelper(m_TouchWindow);
                HwndSource source = HwndSource.FromHwnd(helper.Handle);
                source.AddHook(new HwndSourceHook(WndProc));       //監聽Windows訊息

                // SetGestureConfig is looked up before the P/Invoke is made, because calling an
                // entry point User32 lacks would throw EntryPointNotFoundException.
                IntPtr user32 = LoadLibraryA("User32.dll");

                if (user32 != IntPtr.Zero)
                {
                    if (GetProcAddress(user32, "SetGestureConfig") != IntPtr.Zero)
                    {
                        GESTURECONFIG gc = new GESTURECONFIG();

                        gc.dwID = GID_ROTATE;
                        gc.dwWant = GC_ROTATE;
                        gc.dwBlock = 0;

                        // Sends a single config entry that asks for the rotate gesture on this
                        // window.
                        SetGestureConfig(helper.Handle, 0, 1, ref gc, (UInt32)(Marshal.SizeOf(typeof(GESTURECONFIG))));
                    }
                }
            }
        }

        /// <summary>
        /// Maps mouse messages to TouchEventArgs types and returns 0 for any other message. A move
        /// becomes TOUCH_RMOVE only while the right-button flag is set.
        /// </summary>
        private UInt32 TranslateMsg(Int32 msg)
        {
            switch (msg)
            {
                case WM_LBUTTONDOWN:
                    return TouchEventArgs.TOUCH_DOWN;
                case WM_LBUTTONUP:
                    return TouchEventArgs.TOUCH_UP;
                case WM_MOUSEMOVE:
                    {
                        if (s_RButtonDowned)
                            return TouchEventArgs.TOUCH_RMOVE;
                        return TouchEventArgs.TOUCH_MOVE;
                    }
                case WM_RBUTTONDOWN:
                    return TouchEventArgs.TOUCH_RDOWN;
                case WM_RBUTTONUP:
                    return TouchEventArgs.TOUCH_RUP;
                case WM_LBUTTONDBLCLK:
                    return TouchEventArgs.TOUCH_LDBLCLK;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for two-finger tap, rollover and any unknown gesture id.
        /// </summary>
        private UInt32 TranslateGesture(UInt32 gesture)
        {
            switch (gesture)
            {
                case GID_BEGIN:
                    return TouchEventArgs.TOUCH_GESTURE_BEGIN;
                case GID_END:
                    return TouchEventArgs.TOUCH_GESTURE_END;
                case GID_ZOOM:
                    return TouchEventArgs.TOUCH_GESTURE_ZOOM;
                case GID_PAN:
                    return TouchEventArgs.TOUCH_GESTURE_PAN;
                case GID_ROTATE:
                    return TouchEventArgs.TOUCH_GESTURE_ROTATE;
            }
            return 0;
        }

        /// <summary>
        /// A begin or any down resets both move samples to the down point, so the first move step
        /// is measured from where the contact started. Every type other than the down and up kinds,
        /// including 0, rotate, zoom and pan, takes the move branch. For example, down at (10,10)
        /// then move to (15,12) leaves MovePoint1 (10,10) and MovePoint2 (15,12).
        /// </summary>
        public static void HandlePointInfo(TouchEventArgs touchEvent)
        {
            if (touchEvent.Type == TouchEventArgs.TOUCH_GESTURE_BEGIN || touchEvent.Type == TouchEventArgs.TOUCH_DOWN ||
                touchEvent.Type == TouchEventArgs.TOUCH_RDOWN)
            {
                Point pt = touchEvent.Location;

                m_MovePoint2 = pt;
                m_MovePoint1 = pt;
                m_DownPoint = pt;
                m_DownTimestamp = touchEvent.Timestamp;
            }
            else if (touchEvent.Type == TouchEventArgs.TOUCH_GESTURE_END || touchEvent.Type == TouchEventArgs.TOUCH_UP ||
                     touchEvent.Type == TouchEventArgs.TOUCH_RUP)
            {
                m_UpPoint = touchEvent.Location;
                m_UpTimestamp = touchEvent.Timestamp;
            }
            else
            {
                m_MovePoint1 = m_MovePoint2;
                m_MoveTimestamp1 = m_MoveTimestamp2;

                m_MovePoint2 = touchEvent.Location;
                m_MoveTimestamp2 = touchEvent.Timestamp;
            }

            // The current point and timestamp follow every event, whatever its type.
            m_CurrentPoint = touchEvent.Location;
            m_CurrentTimestamp = touchEvent.Timestamp;
        }

        private void HandleQueryGestureStatus(IntPtr hwnd, IntPtr wParam, IntPtr lParam)
        {
            // lParam packs screen x in the low word and y in the high word. The Int16 cast keeps
            // negative coordinates from monitors left of or above the primary. For 0xFFF60064 this
            // gives x=100 and y=-10.
            Int32 x = (Int16)(lParam.ToInt32() & 0xffff);
            Int32 y = (Int16)(lParam.ToInt32() >> 16);

            Point point = new Point(x, y);

            // The query arrives in screen coordinates, so it is converted to window coordinates
            // before hit-testing.
            point = m_TouchWindow.PointFromScreen(point);

            // Retrieve the visual that was hit by relative to the main window.
            HitTestResult result = VisualTreeHelper.HitTest(m_TouchWindow, point);

            // If we tapped on a UIElement, send a message to it and let it 
            // do the work.
            if (result != null)
            {
                UIElement element = result.VisualHit as UIElement;
                if (element != null)
                {
                    // The status query is raised straight on the element under the point and does
                    // not change s_CapturedObj or the recorded points.
                    TouchEventArgs touchEvent = new TouchEventArgs(TouchEvent);

                    touchEvent.Type = TouchEventArgs.TOUCH_QUERYSYSTEMGESTURESTATUS;
                    touchEvent.Location = point;

                    element.RaiseEvent(touchEvent);
                }
            }
        }

        IntPtr HandleGesture(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam)
        {
            GESTUREINFO gi = new GESTUREINFO();

            // Native code checks cbSize against the record it fills, so it is set before the call.
            gi.cbSize = (uint)Marshal.SizeOf(typeof(GESTUREINFO));

            IntPtr rc = GetGestureInfo(lParam, ref gi);

            if (rc != IntPtr.Zero)
            {
                TouchEventArgs touchEvent = new TouchEventArgs(TouchEvent);

                touchEvent.Type = TranslateGesture(gi.dwID);

                // Gesture locations are screen coordinates, so they pass through PointFromScreen
                // rather than ConvertToDPIPt.
                Point point = new Point(gi.ptsLocation.x, gi.ptsLocation.y);

                touchEvent.Location = m_TouchWindow.PointFromScreen(point);
                // The packed gesture argument, such as zoom distance or rotate angle data, is
                // passed through undecoded for handlers to interpret.
                touchEvent.Extra = gi.ullArguments;

                // Only a gesture begin picks a new target by hit-testing. Zoom, pan, rotate and
                // end messages go to the element found at begin, or are dropped if none was found.
                if (touchEvent.Type == TouchEventArgs.TOUCH_GESTURE_BEGIN)
                {
                    s_CapturedObj = null;
                    // Retrieve the visual that was hit by relative to the main window.
                    HitTestResult result = VisualTreeHelper.HitTest(m_TouchWindow, touchEvent.Location);

                    // If we tapped on a UIElement, send a message to it and let it 
                    // do the work.
                    if (result != null)
                    {
                        UIElement element = result.VisualHit as UIElement;
                        if (element != null)
                        {
                            s_CapturedObj = element;
                        }
                    }
                }

                if (s_CapturedObj != null)
                {
                    touchEvent.Source = s_CapturedObj;

                    HandlePointInfo(touchEvent);

                    s_CapturedObj.RaiseEvent(touchEvent);
                }

                // Clearing after raising lets the end event still reach the captured element.
                if (touchEvent.Type == TouchEventArgs.TOUCH_GESTURE_END)
                {
                    s_CapturedObj = null;
                }
            }

            // The gesture handle is closed on both success and failure. The GetGestureInfo result
            // becomes the message result.
            CloseGestureInfoHandle(lParam);
            return rc;
        }

        /// <summary>
        /// Divides device pixels by the window's device transform scale. At 150% scaling M11 is
        /// 1.5, so pixel x=300 becomes 200. Without a presentation source, the point is returned
        /// unchanged.
        /// </summary>
        public Point ConvertToDPIPt(Point pt)
        {
            PresentationSource source = PresentationSource.FromVisual(m_TouchWindow);

            if (source != null)
            {
                pt.X = pt.X / source.CompositionTarget.TransformToDevice.M11;
                pt.Y = pt.Y / source.CompositionTarget.TransformToDevice.M22;
            }

            return pt;
        }

        IntPtr HandleMouse(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam, ref bool bHandled)
        {
            bHandled = true;

            TouchEventArgs touchEvent = new TouchEventArgs(TouchEvent);

            // Mouse lParam holds client-area pixels with the same packing as the gesture-status
            // query. Only the DPI scaling is needed, not a screen conversion.
            Int32 x = (Int16)(lParam.ToInt32() & 0xffff);
            Int32 y = (Int16)(lParam.ToInt32() >> 16);

            Point point = new Point(x, y);

            point = ConvertToDPIPt(point);      //Point dpi relation problem

            // A left down within 10 units of the last recorded down on both axes, and less than
            // 200 Timestamp units after it, is turned into a double click. For example, a down at
            // (100,100) at time 1000 followed by one at (105,98) at time 1150 qualifies. The
            // stored down may come from a right down or a gesture begin too.
            if (msg == WM_LBUTTONDOWN) //handle mouse double click
            {
                if (Math.Abs(point.X - m_DownPoint.X) < 10 &&
                   Math.Abs(point.Y - m_DownPoint.Y) < 10 &&
                   (touchEvent.Timestamp - m_DownTimestamp) < 200)
                {
                    msg = WM_LBUTTONDBLCLK;
                }
            }

            touchEvent.Type = TranslateMsg(msg);
            touchEvent.Location = point;

            // Each down type drops any previous capture and hit-tests for a new target.
            if (touchEvent.Type == TouchEventArgs.TOUCH_DOWN || touchEvent.Type == TouchEventArgs.TOUCH_RDOWN ||
                touchEvent.Type == TouchEventArgs.TOUCH_LDBLCLK)
            {
                if (touchEvent.Type == TouchEventArgs.TOUCH_RDOWN)
                    s_RButtonDowned = true;

                s_CapturedObj = null;
                // Retrieve the visual that was hit by relative to the main window.
                HitTestResult result = VisualTreeHelper.HitTest(m_TouchWindow, touchEvent.Location);
                // If we tapped on a UIElement, send a message to it and let it 
                // do the work.
                if (result != null)
                {
                    FrameworkElement element = result.VisualHit as FrameworkElement;
                    // Hidden elements and those named ToolBG, ZoomIn or ZoomOut are not captured,
                    // and the message is left unhandled so WPF processes it as normal mouse input.
                    if (element != null && element.IsVisible && element.Name.CompareTo("ToolBG") != 0 &&
                        element.Name.CompareTo("ZoomIn") != 0 && element.Name.CompareTo("ZoomOut") != 0)
                    {
                        s_CapturedObj = element;
                        // Capturing the mouse keeps move and up messages coming to this window
                        // when the pointer leaves it, so the captured element sees the release.
                        m_TouchWindow.CaptureMouse();
                    }
                    else
                    {
                        bHandled = false;
                    }
                }
            }

            // Moves and ups go to the element chosen at down even when the pointer is now over
            // another element. With no capture, the message falls through to WPF.
            if (s_CapturedObj != null)
            {
                touchEvent.Source = s_CapturedObj;

                HandlePointInfo(touchEvent);

                s_CapturedObj.RaiseEvent(touchEvent);
            }
            else
                bHandled = false;

            // Capture is released after the up event has been raised, so the element receives it
            // first.
            if (touchEvent.Type == TouchEventArgs.TOUCH_UP || touchEvent.Type == TouchEventArgs.TOUCH_RUP)
            {
                if (s_CapturedObj != null)
                {
                    m_TouchWindow.ReleaseMouseCapture();
                }
                    
                s_RButtonDowned = false;
                s_CapturedObj = null;
            }

            // Always returns zero. Whether WPF still sees the message depends on bHandled.
            return IntPtr.Zero;
        }

        IntPtr HandleCopyData(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam)
        {
            return m_TouchWindow.HandleCopyData(hwnd, msg, wParam, lParam);
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Messages not listed below leave handled false and continue to WPF.
            handled = false;

            switch (msg)
            {
                case WM_COPYDATA:
                    handled = true;
                    return HandleCopyData(hwnd, msg, wParam, lParam);
                case WM_GESTURE:
                    handled = true;
                    return HandleGesture(hwnd, msg, wParam, lParam);
                case WM_TABLET_QUERYSYSTEMGESTURESTATUS:
                    {
                        //for win8 tablet
                        handled = true;
                        // A tablet gesture-status query sets WorkImage's hide flag and hides its
                        // zoom tool. The flag is cleared again after the next left button up.
                        WorkImage.m_ShouldHideTool = true;
                        WorkImage.HideZoomTool();
                        HandleQueryGestureStatus(hwnd, wParam, lParam);
                        
                            // Tells the system to turn off press-and-hold and flicks and to allow
                            // the rotate gesture at this point.
                            return new IntPtr(TABLET_DISABLE_PRESSANDHOLD |
                                              TABLET_DISABLE_FLICKS |
                                              TABLET_ROTATE_GESTURE_ENABLE);
                    }

                case WM_MOUSEMOVE:
                case WM_LBUTTONDOWN:
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                case WM_RBUTTONDOWN:
                case WM_RBUTTONUP:
                    {
                        // HandleMouse may reset handled to false, for example over the zoom tool
                        // elements or when nothing was hit.
                        IntPtr ret = HandleMouse(hwnd, msg, wParam, lParam, ref handled);

                        if (msg == WM_LBUTTONUP)
                            WorkImage.m_ShouldHideTool = false;

                        return ret;
                    }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Swaps in a new receiver for the rest of the current contact and returns the previous
        /// one, or null. The next down, begin, up or end overwrites or clears it.
        /// </summary>
        public static UIElement SetCapture(UIElement obj)
        {
            UIElement preCapturedObj = s_CapturedObj;
            s_CapturedObj = obj;
            return preCapturedObj;
        }

        /// <summary>
        /// Returns the element currently receiving touch events, or null.
        /// </summary>
        public static UIElement GetCapture(UIElement obj)
        {
            return s_CapturedObj;
        }
    }
}
