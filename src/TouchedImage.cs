/*
 * Image element that receives TouchInput.TouchEvent and routes each event by its Type code to a
 * virtual handler. Subclasses such as ThumbnailImage override only the handlers they need. Every
 * default handler just marks the event handled, so routing stops at any TouchedImage. Index ties
 * the element to an ImageData held by MainWindow, and -1 means no image; GetImageData, IsPreparing
 * and UpdateSize all start from that lookup.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace PCPreview {

    public class TouchedImage : System.Windows.Controls.Image {
        private int m_Index = -1;

        /// <summary>
        /// Subscribing in the constructor means every instance, drag copies included, receives
        /// touch events.
        /// </summary>
        public TouchedImage() {
            // for tracking touch event
            TouchEventHandler += new RoutedEventHandler(Touch);
        }

        public int Index {
            get {
                return m_Index;
            }

            set {
                m_Index = value;
            }
        }

        /// <summary>
        /// The accessors forward to AddHandler and RemoveHandler, so handlers attach as
        /// routed-event handlers for TouchInput.TouchEvent rather than being kept in a delegate
        /// field.
        /// </summary>
        public event RoutedEventHandler TouchEventHandler {
            add {
                AddHandler(TouchInput.TouchEvent, value);
            }

            remove {
                RemoveHandler(TouchInput.TouchEvent, value);
            }
        }

        protected void Touch(object sender, RoutedEventArgs e) {
            // Expects the routed event to carry TouchEventArgs; its Type selects the handler.
            TouchEventArgs te = e as TouchEventArgs;
            uint t = te.Type;
            switch (t) {
            case TouchEventArgs.TOUCH_DOWN:
                TouchDown(sender, e);
                break;
            case TouchEventArgs.TOUCH_MOVE:
                TouchMove(sender, e);
                break;
            case TouchEventArgs.TOUCH_UP:
                TouchUp(sender, e);
                break;
            case TouchEventArgs.TOUCH_RDOWN:
                TouchRDown(sender, e);
                break;
            case TouchEventArgs.TOUCH_RMOVE:
                TouchRMove(sender, e);
                break;
            case TouchEventArgs.TOUCH_RUP:
                TouchRUp(sender, e);
                break;
            case TouchEventArgs.TOUCH_LDBLCLK:
                TouchDoubleClick(sender, e);
                break;

            case TouchEventArgs.TOUCH_GESTURE_BEGIN:
                TouchGestureBegin(sender, e);
                break;
            case TouchEventArgs.TOUCH_GESTURE_END:
                TouchGestureEnd(sender, e);
                break;
            case TouchEventArgs.TOUCH_GESTURE_ZOOM:
                TouchGestureZoom(sender, e);
                break;
            case TouchEventArgs.TOUCH_GESTURE_ROTATE:
                TouchGestureRotate(sender, e);
                break;
            case TouchEventArgs.TOUCH_GESTURE_PAN:
                TouchGesturePan(sender, e);
                break;

            case TouchEventArgs.TOUCH_QUERYSYSTEMGESTURESTATUS:
                QueryGestureStates(sender, e);
                break;

            // Unknown codes, TOUCH_NONE included, leave Handled unchanged, so the event keeps
            // routing.
            default:
                break;
            }
        }

        /// <summary>
        /// Each default marks the event handled, so events that a subclass ignores still stop here.
        /// </summary>
        protected virtual void TouchDown(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchMove(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchUp(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchRDown(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchRMove(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchRUp(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchDoubleClick(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchGestureBegin(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchGestureEnd(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchGestureZoom(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchGestureRotate(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void TouchGesturePan(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        protected virtual void QueryGestureStates(object sender, RoutedEventArgs e) {
            e.Handled = true;
        }

        /// <summary>
        /// The base version shows nothing; ThumbnailImage overrides it to load from ImageData.
        /// </summary>
        public virtual void UpdateImageSource() {
            Source = null;
        }

        // use this Width/Height
        // if bEqualWH is true, should fit w/h major
        //
        public virtual void UpdateSize(double width, double height, bool bEqualWH) {
            // The rect starts at the requested size and is passed by ref to MainWindow.FitInRect
            // with the image's pixel size, and its resulting size is applied. With bEqualWH, both
            // sides take the larger value, so a fitted 320 by 200 becomes 320 by 320. With no
            // ImageData the size is left unchanged.
            ImageData imageData = GetImageData();
            if (imageData != null) {
                Rect rect = new Rect(0, 0, width, height);
                MainWindow.FitInRect(ref rect, imageData.ImageWidth, imageData.ImageHeight);

                if (bEqualWH) {
                    double r = (rect.Width > rect.Height) ? rect.Width : rect.Height;
                    this.Width = r;
                    this.Height = r;
                } else {
                    this.Width = rect.Width;
                    this.Height = rect.Height;
                }
            }
        }

        public ImageData GetImageData() {
            // A negative Index means no image, so MainWindow is not asked.
            if (m_Index < 0) return null;

            ImageData imageData =
                MainWindow.s_MainWindow.GetImageDataByIndex(m_Index);
            return imageData;
        }

        /// <summary>
        /// True when there is no ImageData or neither bitmap is loaded; a loaded thumbnail alone is
        /// enough to return false.
        /// </summary>
        public bool IsPreparing() {
            ImageData imageData = GetImageData();
            if (imageData != null) {
                if (imageData.ThumbImage != null ||
                    imageData.WorkImage != null) {
                    return false;
                }
            }

            return true;
        }

        override protected void OnRender(DrawingContext dc) {
            base.OnRender(dc);
        }

    } // end of class TouchedImage

} // end of namespace
