/*
 * Routed event arguments for one touch input: a Type code, a location, an Extra payload and a
 * millisecond timestamp. Codes 1 to 7 are pointer events and 101 to 106 are gestures, and
 * TouchedImage switches on Type to pick a handler.
 */
using System;
using System.Windows;

namespace PCPreview {

    public class TouchEventArgs : RoutedEventArgs {
        public const uint TOUCH_NONE = 0;
        public const uint TOUCH_DOWN = 1;
        public const uint TOUCH_MOVE = 2;
        public const uint TOUCH_UP = 3;
        public const uint TOUCH_RDOWN = 4;
        public const uint TOUCH_RMOVE = 5;
        public const uint TOUCH_RUP = 6;
        public const uint TOUCH_LDBLCLK = 7;

        public const uint TOUCH_GESTURE_BEGIN = 101;
        public const uint TOUCH_GESTURE_END = 102;
        public const uint TOUCH_GESTURE_ZOOM = 103;
        public const uint TOUCH_GESTURE_PAN = 104;
        public const uint TOUCH_GESTURE_ROTATE = 105;

        public const uint TOUCH_QUERYSYSTEMGESTURESTATUS = 106;

        private uint m_TouchType;
        private Point m_Location;
        /// <summary>
        /// Raw gesture payload; Angle reads it only for TOUCH_GESTURE_ROTATE.
        /// </summary>
        private ulong m_Extra;
        private ulong m_Timestamp;

        public TouchEventArgs(RoutedEvent routedEvent)
        : base(routedEvent) {
            m_TouchType = TOUCH_NONE;
            m_Location.X = m_Location.Y = 0.0;
            m_Extra = 0;
            // Ticks count 100 ns units, so dividing by 10000 gives milliseconds of local time.
            m_Timestamp = (ulong) DateTime.Now.Ticks / 10000;
        }

        public uint Type {
            get {
                return m_TouchType;
            }

            set {
                m_TouchType = value;
            }
        }

        public Point Location {
            get {
                return m_Location;
            }

            set {
                m_Location = value;
            }
        }

        public ulong Extra {
            get {
                return m_Extra;
            }

            set {
                m_Extra = value;
            }
        }

        public ulong Timestamp {
            get {
                return m_Timestamp;
            }

            set {
                m_Timestamp = value;
            }
        }

        public double Angle() {
            if (m_TouchType == TOUCH_GESTURE_ROTATE) {
                // Maps Extra 0..65535 linearly onto -360..+360 degrees: 0 gives -360, 32768 gives
                // about 0 and 49151 gives about +180. Any other type returns 0.
                return ((double) m_Extra / 65535 * 4.0 - 2.0) * 180.0;
            } else {
                return 0.0;
            }
        }
    }

}
