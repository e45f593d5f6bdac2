/*
 * Drives one full-size photo on the WorkPanel canvas so it can be dragged, spun, pinched,
 * wheel-zoomed and dropped back into the AlbumPanel strip. TouchDown snapshots the current
 * RenderTransform into m_Matrix and picks a work mode. Each TouchMove then rebuilds the transform
 * from that snapshot plus the displacement since touch-down. TouchUp reads the mode and either
 * turns the image back into a thumbnail or starts a decelerating key-frame animation built with
 * the static kinematics helpers, which keeps the corners inside a wall rectangle. The zoom tool
 * panel is shared by every instance, through the static s_ZoomImage and m_ShouldHideTool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace PCPreview
{
    /// <summary>
    /// Every handler replaces RenderTransform with a fresh MatrixTransform rather than editing the
    /// existing one. An image whose transform a storyboard has animated therefore gets a transform
    /// that no animation holds. The code assumes RenderTransform is a MatrixTransform, and that
    /// local coordinates run from -Width/2 to Width/2 around the element's layout centre.
    /// </summary>
    class WorkImage : TouchedImage
    {
        // 旋转工作图片时，改变中心点、反弹阀值以及内卷阀值
        public const double ROTATEBORDERRATE = 0.25;
        // 预拖动列表中的缩略图的动画时长
        public const double SCROLLTHUMBAMTDURATION = 0.25;
        // 图放大图片最小放大尺寸
        public const double MINZOOMDISTANCE = 230.0;
        // 不播放动画的时候，轨迹最后
        public const double MAXREFDIST = 100.0;
        // 移出白色区域的限度。1表示可以全部移出白色区域，0表示不允许移出白色区域一个像素
        public const double MAXOUTOFWALLRATE = 0.5;

        // 工作图片运动
        public const double WORKIMAGEMOVEVRATE = 0.35;
        /// <summary>
        /// Fling speeds are in pixels per second and capped at 1600. The deceleration is negative
        /// because CalcTime and CalcDistance use its sign. At 1600 px/s and -400 px/s², the image
        /// stops after 1600/400 = 4 s, having travelled 1600*4 - 0.5*400*16 = 3200 px.
        /// </summary>
        public const double WORKIMAGEMOVEMAXV = 1600.0;
        public const double WORKIMAGEMOVEACCELERATION = -400.0;
        // 工作图片旋转
        public const double WORKIMAGEROTATEVRATE = 0.6;
        /// <summary>
        /// Spin speeds are in degrees per second. At the 1600°/s cap and -360°/s², a spin lasts
        /// about 4.44 s and turns 1600*4.444 - 0.5*360*19.75 ≈ 3556°.
        /// </summary>
        public const double WORKIMAGEROTATEMAXV = 1600.0;
        public const double WORKIMAGEROTATEACCELERATION = -360.0;
        /// <summary>
        /// Work modes. NONE means the gesture has not yet been classified. TouchDown may set MOVE
        /// directly. TouchMove decides between MOVE and ROTATE once the finger has travelled far
        /// enough. TouchUp always resets the mode to NONE.
        /// </summary>
        public const int WORKMODENONE = 0;
        public const int WORKMODEMOVE = 1;
        public const int WORKMODEROTATE = 2;
        int m_WorkMode;
        
        //  开始图片缩放时图片与两个触摸点的距离
        uint m_ZoomDistance;
        // 开始图片变换时原始矩阵
        Matrix m_Matrix;
        /// <summary>
        /// This is a blank placeholder inserted into the album while the image is dragged over it,
        /// so the neighbouring thumbnails part where the image would land. The index is its slot in
        /// AlbumPanel.Children, or -1 when there is none. The storyboard grows the placeholder's
        /// width and has to be stopped before the placeholder is removed.
        /// </summary>
        TouchedImage m_PreScrollThumbImage;
        int m_PreScrollThumbIndex = -1;
        Storyboard m_PreScrollThumbSB;

        // 当前的动画
        Storyboard m_WorkSB = null;        

        // 上一个点
        double m_Angle1 = 0.0;
        // 当前点
        double m_Angle2 = 0.0;

        /// <summary>
        /// A value of (0,0) means unset. TouchGestureRotate captures the first touch point here,
        /// and TouchGestureEnd clears it. A real first touch at exactly the WorkPanel origin would
        /// be re-captured on every event.
        /// </summary>
        Point m_RotateCenter = new Point(0, 0);
        
        // 图片工作过程中是否需要隐藏工具按钮
        public static bool m_ShouldHideTool = false;
        // 当前正在操纵图片时图片图片工具的数据
        private static WorkImage s_ZoomImage = null;
        // 三点确定一个夹角
        public static double AngleByThreePoint(Point aPt, Point bPt, Point cPt)
        {
            // The Point arguments are value copies, so shifting them to make bPt the origin leaves
            // the caller's points unchanged.
            aPt.X -= bPt.X;
            aPt.Y -= bPt.Y;

            cPt.X -= bPt.X;
            cPt.Y -= bPt.Y;

            double dis = Math.Sqrt(aPt.X * aPt.X + aPt.Y * aPt.Y);
            // Asin gives only -90°..90°. Mirroring with PI - value when X is negative gives each
            // ray a direction angle in (-90°, 270°]. If a point coincides with bPt, dis is 0 and
            // the result is NaN.
            double aSinVal = Math.Asin(aPt.Y / dis);
            
            if (aPt.X < 0)
            {
                aSinVal = Math.PI - aSinVal;
            }

            dis = Math.Sqrt(cPt.X * cPt.X + cPt.Y * cPt.Y);
            double cSinVal = Math.Asin(cPt.Y / dis);

            if (cPt.X < 0)
            {
                cSinVal = Math.PI - cSinVal;
            }

            // The difference is wrapped into [0, 360). With bPt at the origin, aPt at (0,1) (90°)
            // and cPt at (1,0) (0°), the difference is -90, which becomes 270. Screen Y grows
            // downward, so positive angles turn clockwise on screen.
            cSinVal -= aSinVal;
            if (cSinVal < 0)
            {
                cSinVal += 2 * Math.PI;
            }

            return cSinVal * 180 / Math.PI;
        }

        /// <summary>
        /// The angle from ray b→a to ray b→c is computed the same way as in AngleByThreePoint, but
        /// it is left unwrapped, so the result lies in (-360, 360). The example above returns -90
        /// instead of 270.
        /// </summary>
        public static double AngleByThreePointUnwrapped(Point aPt, Point bPt, Point cPt)
        {
            aPt.X -= bPt.X;
            aPt.Y -= bPt.Y;

            cPt.X -= bPt.X;
            cPt.Y -= bPt.Y;

            double dis = Math.Sqrt(aPt.X * aPt.X + aPt.Y * aPt.Y);
            double aSinVal = Math.Asin(aPt.Y / dis);

            if (aPt.X < 0)
            {
                aSinVal = Math.PI - aSinVal;
            }

            dis = Math.Sqrt(cPt.X * cPt.X + cPt.Y * cPt.Y);
            double cSinVal = Math.Asin(cPt.Y / dis);

            if (cPt.X < 0)
            {
                cSinVal = Math.PI - cSinVal;
            }

            cSinVal -= aSinVal;
            return cSinVal * 180 / Math.PI;
        }

        /// <summary>
        /// This is the speed needed to cover distance s while decelerating to rest at |a|, from s =
        /// v²/(2|a|). With a = -400 and s = 200, v = √160000 = 400 px/s, and CalcDurationByS gives
        /// 1 s.
        /// </summary>
        public static double CalcInitialV(double a, double s)
        {
            return Math.Sqrt(2 * Math.Abs(a) * Math.Abs(s));
        }

        public static double CalcDurationByS(double a, double s)
        {
            return CalcDurationByV(a, CalcInitialV(a, s));
        }

        /// <summary>
        /// This is the time to brake from speed v to zero at |a|. Only magnitudes are used, so the
        /// signs of both arguments are ignored.
        /// </summary>
        public static double CalcDurationByV(double a, double v)
        {
            return Math.Abs(v) / Math.Abs(a);
        }

        /// <summary>
        /// The code solves |s| = |v|t + a t²/2 for t, with a signed and negative when braking, and
        /// returns the smallest non-negative root. For a = -400, v = 1600 and s = 3000: val =
        /// 2560000 - 2400000 = 160000, t1 = (400-1600)/-400 = 3 and t2 = 5, so the result is 3. If
        /// s lies beyond the stopping distance, val is clamped to 0 and the result becomes the full
        /// braking time |v|/|a|.
        /// </summary>
        public static double CalcTime(double a, double v, double s)
        {
            double val = v * v + 2 * a * Math.Abs(s);
            if (val < 0)
            {
                val = 0;
            }
            double t1 = (Math.Sqrt(val) - Math.Abs(v)) / a;
            double t2 = (-Math.Sqrt(val) - Math.Abs(v)) / a;

            if (t1 < 0 && t2 < 0)
            {
                return 0;
            }
            else if (t1 < 0)
            {
                return t2;
            }
            else if (t2 < 0)
            {
                return t1;
            }
            else
            {
                return t1 > t2 ? t2 : t1;
            }
        }

        /// <summary>
        /// This is the stopping distance |v|t + a t²/2 at t = |v|/|a|. For a negative a it equals
        /// v²/(2|a|), so it is never negative. Example: a = -400 and v = 1600 give 3200.
        /// </summary>
        public static double CalcDistance(double a, double v)
        {
            double t = CalcDurationByV(a, v);
            double s = Math.Abs(v) * t + 0.5 * a * t * t;

            return s;
        }

        /// <summary>
        /// Only the first four points are read, and they are treated as the corners of the
        /// transformed image. The code returns the proposed offset, adjusted so that the corners'
        /// bounding box may lie outside wallRect by at most MAXOUTOFWALLRATE of its own width or
        /// height on each side. When one axis is clamped, the other axis is scaled by the same
        /// ratio, which keeps the direction of travel unless the proposed component was 0. The
        /// checks run left, top, right, bottom, and each later check sees the earlier adjustments.
        /// </summary>
        public static Point CalcReflectOffset(Rect wallRect, Point[] points, double offsetW, double offsetH)
        {
            Point offsetPt = new Point(offsetW, offsetH);
            Point[] pts = new Point[4];
            for (int i = 0; i < 4; i++)
            {
                pts[i] = points[i];
            }

            // The maxima start at double.MinValue, the most negative double, so the first corner
            // always replaces them.
            double minX = double.MaxValue;
            double maxX = double.MinValue;

            double minY = double.MaxValue;
            double maxY = double.MinValue;

            for (int i = 0; i < 4; i++)
            {

                if (pts[i].X < minX)
                {
                    minX = pts[i].X;
                }

                if (pts[i].X > maxX)
                {
                    maxX = pts[i].X;
                }

                if (pts[i].Y < minY)
                {
                    minY = pts[i].Y;
                }

                if (pts[i].Y > maxY)
                {
                    maxY = pts[i].Y;
                }
            }

            // These are the bounding-box size, not the image's own width and height. A rotated
            // image has a larger box, and so a larger allowed overhang.
            double imageW = maxX - minX;
            double imageH = maxY - minY;

            // The second condition skips the clamp when the box would also lie left of the wall's
            // right edge's opposite side, that is, when it spans past the wall. Example: wall X
            // 0..1000, box -400..-100 (width 300), offset 0. Since -400 < 0 - 150, offsetX becomes
            // -150 - (-400) = 250, and the box ends up at -150..150.
            if (minX + offsetPt.X < wallRect.Left - imageW * MAXOUTOFWALLRATE && maxX + offsetPt.X < wallRect.Right)
            {
                double oldOffset = offsetPt.X;
                offsetPt.X = wallRect.Left - imageW * MAXOUTOFWALLRATE - minX;

                if (oldOffset != 0)
                {
                    offsetPt.Y = (offsetPt.X / oldOffset) * offsetPt.Y;
                }
            }

            if (minY + offsetPt.Y < wallRect.Top - imageH * MAXOUTOFWALLRATE && maxY + offsetPt.Y < wallRect.Bottom)
            {
                double oldOffset = offsetPt.Y;
                offsetPt.Y = wallRect.Top - imageH * MAXOUTOFWALLRATE - minY;

                if (oldOffset != 0)
                {
                    offsetPt.X = (offsetPt.Y / oldOffset) * offsetPt.X;
                }
            }

            if (maxX + offsetPt.X > wallRect.Right + imageW * MAXOUTOFWALLRATE && minX + offsetPt.X > wallRect.Left)
            {
                double oldOffset = offsetPt.X;
                offsetPt.X = wallRect.Right + imageW * MAXOUTOFWALLRATE - maxX;
                if (oldOffset != 0)
                {
                    offsetPt.Y = (offsetPt.X / oldOffset) * offsetPt.Y;
                }
            }

            if (maxY + offsetPt.Y > wallRect.Bottom + imageH * MAXOUTOFWALLRATE && minY + offsetPt.Y > wallRect.Top)
            {
                double oldOffset = offsetPt.Y;
                offsetPt.Y = wallRect.Bottom + imageH * MAXOUTOFWALLRATE - maxY;
                if (oldOffset != 0)
                {
                    offsetPt.X = (offsetPt.Y / oldOffset) * offsetPt.X;
                }
            }

            return offsetPt;
        }

        /// <summary>
        /// The result is half the RootPanel width by half the height down to 20 px above
        /// AlbumPanel, and each side is at least 320. Example: a width of 1920 with the album line
        /// at Y 980 gives 960 x 490.
        /// </summary>
        public static Size CalcInitSize()
        {
            StackPanel albumPanel = MainWindow.s_MainWindow.FindName("AlbumPanel") as StackPanel;
            Canvas rootPanel = MainWindow.s_MainWindow.FindName("RootPanel") as Canvas;

            Point pt = new Point(0, -20);
            pt = albumPanel.TranslatePoint(pt, rootPanel);

            double width = rootPanel.ActualWidth / 2;
            double height = pt.Y / 2;

            if (width < 320)
            {
                width = 320;
            }

            if (height < 320)
            {
                height = 320;
            }

            return new Size(width, height);
        }

        /// <summary>
        /// A loaded full image is shown, and the method returns immediately. Otherwise the
        /// thumbnail, or nothing, is shown in the meantime, and the data is queued with
        /// PushReadWorkImageTask. A null ImageData just clears the image.
        /// </summary>
        public override void UpdateImageSource()
        {
            ImageData data = GetImageData();
            if (data != null)
            {
                if (data.WorkImage != null)
                {
                    this.Source = data.WorkImage;
                    return;
                }
                else if (data.ThumbImage != null)
                {
                    this.Source = data.ThumbImage;
                }
                else
                {
                    this.Source = null;
                }

                MainWindow.s_MainWindow.PushReadWorkImageTask(data);
            }
            else
            {
                this.Source = null;
            }
        }

        /// <summary>
        /// Shrinking the panel to 0x0 and making it transparent, in addition to hiding it, keeps it
        /// from taking input. Clearing s_ZoomImage makes ZoomWorkImage and CanZoomWorkImage return
        /// false until TouchUp picks an image again.
        /// </summary>
        public static void HideZoomTool()
        {
            Canvas toolPanel = MainWindow.s_MainWindow.FindName("ToolPanel") as Canvas;

            toolPanel.Visibility = Visibility.Hidden;
            toolPanel.Width = 0;
            toolPanel.Height = 0;
            toolPanel.Opacity = 0;

            WorkImage.s_ZoomImage = null;
        }

        /// <summary>
        /// The icons are reloaded each time, and each one is shown at full opacity only when a 1.3x
        /// step in that direction would keep the image within the allowed size range. Otherwise it
        /// is dimmed to 0.4. With no selected image, both icons are dimmed.
        /// </summary>
        public static void UpdateZoomBtn()
        {
            if (WorkImage.CanZoomWorkImage(true))
            {
                Image zoomInImage = MainWindow.s_MainWindow.FindName("ZoomIn") as Image;
                BitmapImage zoomInBitmap = new BitmapImage(new Uri("pack://application:,,,/zoomin.png"));
                zoomInImage.Source = zoomInBitmap;
                zoomInImage.Opacity = 1.0;
            }
            else
            {
                Image zoomInImage = MainWindow.s_MainWindow.FindName("ZoomIn") as Image;
                BitmapImage zoomInBitmap = new BitmapImage(new Uri("pack://application:,,,/zoomin.png"));
                zoomInImage.Source = zoomInBitmap;
                zoomInImage.Opacity = 0.4;
            }

            if (WorkImage.CanZoomWorkImage(false))
            {
                Image zoomOutImage = MainWindow.s_MainWindow.FindName("ZoomOut") as Image;
                BitmapImage zoomOutBitmap = new BitmapImage(new Uri("pack://application:,,,/zoomout.png"));
                zoomOutImage.Source = zoomOutBitmap;
                zoomOutImage.Opacity = 1.0;
            }
            else
            {
                Image zoomOutImage = MainWindow.s_MainWindow.FindName("ZoomOut") as Image;
                BitmapImage zoomOutBitmap = new BitmapImage(new Uri("pack://application:,,,/zoomout.png"));
                zoomOutImage.Source = zoomOutBitmap;
                zoomOutImage.Opacity = 0.4;
            }
        }

        /// <summary>
        /// A negative coordinate keeps the panel's previous position. The 130 x 57 size is the same
        /// one TouchUp uses to keep the panel inside the WorkPanel and above the album.
        /// </summary>
        public static void ShowZoomTool(Point pos)
        {
            Canvas toolPanel = MainWindow.s_MainWindow.FindName("ToolPanel") as Canvas;
            if (pos.X >= 0 && pos.Y >= 0)
            {
                Canvas.SetLeft(toolPanel, pos.X);
                Canvas.SetTop(toolPanel, pos.Y);
            }
            toolPanel.Opacity = 0.8;
            toolPanel.Width = 130;
            toolPanel.Height = 57;
            toolPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// This returns false when no image is selected or when the 1.3x step would leave the size
        /// range.
        /// </summary>
        public static bool ZoomWorkImage(bool bZoomIn)
        {
            return WorkImage.s_ZoomImage != null && WorkImage.s_ZoomImage.ZoomImage(bZoomIn);
        }

        public static bool CanZoomWorkImage(bool bZoomIn)
        {
            return WorkImage.s_ZoomImage != null && WorkImage.s_ZoomImage.CanZoomImage(bZoomIn);
        }

        /// <summary>
        /// The method performs the same size test as ZoomImage without applying anything. Removing
        /// the translation, scaling and putting the translation back scales only the linear part,
        /// so the image centre stays put. The test measures the transformed diagonal, which must
        /// stay between 230 and the source pixel diagonal. Example: for a 640x480 source, the
        /// maximum is 800. At 400x300 with the identity transform, zooming in gives 650, which is
        /// allowed, but the next step gives 845, which is refused.
        /// </summary>
        private bool CanZoomImage(bool bZoomIn)
        {
            MatrixTransform mt = this.RenderTransform as MatrixTransform;
            Matrix matrix = new Matrix();
            matrix.Append(mt.Matrix);

            double xOffset = matrix.OffsetX;
            double yOffset = matrix.OffsetY;

            matrix.Translate(-xOffset, -yOffset);

            double rate = bZoomIn ? 1.3 : 1 / 1.3;
            matrix.Scale(rate, rate);
            matrix.Translate(xOffset, yOffset);

            Point pt1 = new Point(-this.Width / 2, -this.Height / 2);
            pt1 = matrix.Transform(pt1);

            Point pt2 = new Point(this.Width / 2, this.Height / 2);
            pt2 = matrix.Transform(pt2);

            double distance = Math.Sqrt((pt1.X - pt2.X) * (pt1.X - pt2.X) + (pt1.Y - pt2.Y) * (pt1.Y - pt2.Y));

            // Without ImageData there is no upper bound, and only the 230 minimum applies.
            double maxDistance = double.MaxValue;

            ImageData data = GetImageData();

            if (data != null)
            {
                maxDistance = Math.Sqrt(data.ImageWidth * data.ImageWidth
                    + data.ImageHeight * data.ImageHeight);
            }

            if (distance >= WorkImage.MINZOOMDISTANCE && distance <= maxDistance)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The 1.3x step is applied only when the resulting diagonal passes the same bounds as in
        /// CanZoomImage. The result reports whether the image changed.
        /// </summary>
        private bool ZoomImage(bool bZoomIn)
        {
            MatrixTransform mt = this.RenderTransform as MatrixTransform;
            Matrix matrix = new Matrix();
            matrix.Append(mt.Matrix);

            double xOffset = matrix.OffsetX;
            double yOffset = matrix.OffsetY;

            matrix.Translate(-xOffset, -yOffset);

            double rate = bZoomIn ? 1.3 : 1 / 1.3;
            matrix.Scale(rate, rate);
            matrix.Translate(xOffset, yOffset);

            Point pt1 = new Point(-this.Width / 2, -this.Height / 2);
            pt1 = matrix.Transform(pt1);

            Point pt2 = new Point(this.Width / 2, this.Height / 2);
            pt2 = matrix.Transform(pt2);

            double distance = Math.Sqrt((pt1.X - pt2.X) * (pt1.X - pt2.X) + (pt1.Y - pt2.Y) * (pt1.Y - pt2.Y));
            
            double maxDistance = double.MaxValue;

            ImageData data = GetImageData();
            
            if (data != null)
            {
                maxDistance = Math.Sqrt(data.ImageWidth * data.ImageWidth
                    + data.ImageHeight * data.ImageHeight);
            }

            if (distance >= WorkImage.MINZOOMDISTANCE && distance <= maxDistance)
            {
                MatrixTransform renderTransform = new MatrixTransform();
                renderTransform.Matrix = matrix;
                this.RenderTransform = renderTransform;

                return true;
            }
            return false;
        }

        /**
         * @param   sender  事件的发送者
         *
         * @param   e   事件参数
         */
        protected override void TouchDown(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;

            // The animated matrix is copied before the storyboard is stopped, so the image keeps
            // the pose it has reached, in a new MatrixTransform. Later handlers then assign to a
            // transform no storyboard drives.
            if (m_WorkSB != null)
            {
                MatrixTransform mt = this.RenderTransform as MatrixTransform;
                Matrix originalMatrix = new Matrix();
                originalMatrix.Append(mt.Matrix);

                this.m_WorkSB.Stop(workPanel);
                this.m_WorkSB = null;

                MatrixTransform nt = new MatrixTransform();
                nt.Matrix = originalMatrix;

                this.RenderTransform = nt;
            }

            // Removing and re-adding the image moves it to the end of the Canvas children, so it
            // draws above the other work images.
            workPanel.Children.Remove(this);
            workPanel.Children.Add(this);

            // 如果在准备态就不会将工作模式设置成功，Touch事件则不会被继续传播下去，就不会进入正常态
            if (IsPreparing() == true)
            {
                return;
            }

            // The mode and the spin-angle history are reset for each new touch. Returning early
            // above, during preparation, skips this step, so TouchMove and TouchUp also return
            // early.
            m_WorkMode = WORKMODENONE;
            m_Angle1 = m_Angle2 = 0;

            MatrixTransform mt1 = this.RenderTransform as MatrixTransform;
            // This snapshot is the base for every TouchMove transform and for the image centre
            // used in rotation, until the next TouchDown or TouchGestureBegin.
            m_Matrix = mt1.Matrix;

            Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            double width = this.Width;
            double height = this.Height;

            double actualW = this.ActualWidth;
            double actualH = this.ActualHeight;

            double borderW, borderH;
            // The border is 25% of the shorter side. For 400x300 it is 75, which gives the inner
            // rectangle (-125, -75, 250, 150) in centred local coordinates.
            if (actualW > actualH)
            {
                borderW = borderH = actualH * ROTATEBORDERRATE;
            }
            else
            {
                borderW = borderH = actualW * ROTATEBORDERRATE;
            }


            Rect rotateRect = new Rect(borderW - actualW / 2, borderH - actualH / 2, actualW  - 2 * borderW, actualH - 2 * borderH);

            // The touch point is expressed relative to the untransformed layout centre, and the
            // inverse matrix maps it into the image's own centred coordinates. This lets the
            // inner-rectangle test work for any rotation or scale.
            Point downTouchPoint = MainWindow.s_MainWindow.TranslatePoint(TouchInput.DownPoint, workPanel);
            downTouchPoint.X -= (location.X + width / 2);
            downTouchPoint.Y -= (location.Y + height / 2);

            Matrix invertMatrix = new Matrix();
            invertMatrix.Append(m_Matrix);
            invertMatrix.Invert();

            downTouchPoint = invertMatrix.Transform(downTouchPoint);
            // A touch inside the inner area is a move straight away. A touch in the outer band
            // stays NONE, and TouchMove classifies it by the direction of the drag.
            if (rotateRect.Contains(downTouchPoint))
            {
                m_WorkMode = WORKMODEMOVE;
            }
        }

        protected override void TouchMove(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (IsPreparing() == true)
            {
                return;
            }

            if (m_WorkMode == WORKMODENONE)
            {
                // The finger has to move more than 20 px on one axis before the gesture is
                // classified.
                if (Math.Abs(TouchInput.CurrentPoint.X - TouchInput.DownPoint.X) > 20 
                    || Math.Abs(TouchInput.CurrentPoint.Y - TouchInput.DownPoint.Y) > 20)
                {
                    Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;

                    Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                    double width = this.Width;
                    double height = this.Height;
                    Point imageCenterPt = new Point(location.X + width / 2, location.Y + height / 2);

                    imageCenterPt.X += this.m_Matrix.OffsetX;
                    imageCenterPt.Y += this.m_Matrix.OffsetY;

                    // 触摸动作的起止点相对3A图片中心点的夹角应该在45度到135度、或225度到315度之间
                    Point aPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.DownPoint, workPanel);
                    Point cPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, workPanel);

                    // 如果是90度附近的点，则认为是旋转操作
                    double angle = WorkImage.AngleByThreePoint(imageCenterPt, aPt, cPt);
                    if ((angle > 45 && angle < 135)
                        || (angle > 225 && angle < 315))
                    {
                        m_WorkMode = WORKMODEROTATE;
                        
                    }
                    else
                    {
                        m_WorkMode = WORKMODEMOVE;
                    }
                }
            }

            if (m_WorkMode == WORKMODEMOVE)
            {
                // The translation is appended after the snapshot, so the image follows the finger
                // in panel pixels whatever its rotation or scale.
                Matrix matrix = new Matrix();
                matrix.Append(m_Matrix);
                matrix.Translate(TouchInput.CurrentPoint.X - TouchInput.DownPoint.X,
                    TouchInput.CurrentPoint.Y - TouchInput.DownPoint.Y);

                MatrixTransform mt = new MatrixTransform();
                mt.Matrix = matrix;

                this.RenderTransform = mt;

                StackPanel albumPanel = MainWindow.s_MainWindow.FindName("AlbumPanel") as StackPanel;

                // 将图片拖到非显示区域里面
                Point albumPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, albumPanel);
                // Any point lower than 20 px above the album's top counts as over the album, which
                // matches the -20 used for the wall and drop tests in TouchUp.
                if (albumPt.Y > -20)
                {
                    // The code looks for the slot: it counts only children whose Index is not -1,
                    // which skips the placeholder, and picks the first one whose right edge lies
                    // right of the pointer. ActualWidth is used once a source is loaded, and the
                    // Width property is used otherwise. A pointer past the last thumbnail leaves
                    // dv at -1.
                    int dv = -1;
                    int hIndex = -1;
                    int count = albumPanel.Children.Count;
                    for (int i = 0; i < count; i++)
                    {
                        TouchedImage t = albumPanel.Children[i] as TouchedImage;
                        if (t.Index != -1)
                        {
                            hIndex++;
                            Vector offsetVector = VisualTreeHelper.GetOffset(t);
                            double wid = t.Source != null ? t.ActualWidth : t.Width;
                            if (albumPt.X < offsetVector.X + wid)
                            {
                                dv = hIndex;
                                break;
                            }
                        }
                    }

                    // Staying on the same slot keeps the running animation. A new slot stops and
                    // removes the old placeholder before another one is inserted.
                    if (m_PreScrollThumbImage != null)
                    {
                        if (dv == m_PreScrollThumbIndex)
                        {
                            return;
                        }
                        else
                        {
                            m_PreScrollThumbSB.Stop();

                            albumPanel.Children.Remove(m_PreScrollThumbImage);

                            m_PreScrollThumbImage = null;
                            m_PreScrollThumbIndex = -1;
                        }
                    }
                    if (dv == -1)
                    {
                        return;
                    }

                    m_PreScrollThumbIndex = dv;
                    // Index is set to this image's Index only so that UpdateSize computes this
                    // image's thumbnail width. It is then reset to -1, which marks the placeholder
                    // for the slot search, and the width starts at 0.
                    m_PreScrollThumbImage = new TouchedImage();
                    m_PreScrollThumbImage.Source = null;
                    m_PreScrollThumbImage.Index = this.Index;
                    m_PreScrollThumbImage.UpdateSize(MainWindow.THUMBNAILSIZE, MainWindow.THUMBNAILSIZE, false);

                    double originalWidth = m_PreScrollThumbImage.Width;
                    m_PreScrollThumbImage.Index = -1;
                    m_PreScrollThumbImage.Width = 0;
                    m_PreScrollThumbImage.Margin = new Thickness(MainWindow.THUMB_MARGIN_LEFT, 0, 0, 0);

                    albumPanel.Children.Insert(m_PreScrollThumbIndex, m_PreScrollThumbImage);

                    // The width grows from 0 to the thumbnail width over 0.25 s, pushing the
                    // following thumbnails right.
                    DoubleAnimation da = new DoubleAnimation();
                    da.Duration = new Duration(TimeSpan.FromSeconds(WorkImage.SCROLLTHUMBAMTDURATION));

                    Storyboard.SetTarget(da, m_PreScrollThumbImage);
                    Storyboard.SetTargetProperty(da, new PropertyPath(TouchedImage.WidthProperty));
                    
                    da.To = originalWidth;

                    m_PreScrollThumbSB = new Storyboard();
                    m_PreScrollThumbSB.Children.Add(da);
                    // The storyboard is begun as controllable, which is what lets the later Stop()
                    // calls on m_PreScrollThumbSB take effect.
                    m_PreScrollThumbSB.Begin(albumPanel, HandoffBehavior.SnapshotAndReplace, true);
                }
                else
                {
                    // The drag has left the album area, so any placeholder is withdrawn.
                    if (m_PreScrollThumbImage != null)
                    {
                        m_PreScrollThumbSB.Stop();

                        albumPanel.Children.Remove(m_PreScrollThumbImage);
                    }

                    m_PreScrollThumbImage = null;
                    m_PreScrollThumbIndex = -1;
                }

                // The zoom tool stays hidden while dragging. Setting m_ShouldHideTool makes
                // TouchUp hide the tool instead of showing it.
                HideZoomTool();
                MainWindow.s_MainWindow.StopHideToolTimer();

                WorkImage.m_ShouldHideTool = true;                
            }
            else if (m_WorkMode == WORKMODEROTATE)
            {
                Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;

                Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                double width = this.Width;
                double height = this.Height;
                Point imageCenterPt = new Point(location.X + width / 2, location.Y + height / 2);

                imageCenterPt.X += this.m_Matrix.OffsetX;
                imageCenterPt.Y += this.m_Matrix.OffsetY;

                Point aPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.DownPoint, workPanel);
                Point cPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, workPanel);
                // This is the angle at the image centre from the down point to the current point,
                // in [0, 360). It is applied in full to the snapshot, so the rotation always
                // tracks the finger's total sweep since touch-down.
                double angle = WorkImage.AngleByThreePoint(aPt, imageCenterPt, cPt);

                Matrix matrix = new Matrix();
                matrix.Append(m_Matrix);
                double xOffset1 = matrix.OffsetX;
                double yOffset1 = matrix.OffsetY;
                // The rotation is done about the snapshot's translation point, which is the image
                // centre in this layout, rather than about the panel origin.
                matrix.Translate(-xOffset1, -yOffset1);

                matrix.Rotate(angle);

                matrix.Translate(xOffset1, yOffset1);

                MatrixTransform mt = new MatrixTransform();
                mt.Matrix = matrix;

                this.RenderTransform = mt;      

                // The last two sweep angles are kept so that TouchUp can estimate the spin speed
                // on release.
                m_Angle1 = m_Angle2;
                m_Angle2 = angle;

                HideZoomTool();
                MainWindow.s_MainWindow.StopHideToolTimer();

                WorkImage.m_ShouldHideTool = true;
            }
        }
        
        protected override void TouchUp(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (IsPreparing() == true)
            {
                return;
            }

            TouchEventArgs args = e as TouchEventArgs;
            
            Canvas rootPanel = MainWindow.s_MainWindow.FindName("RootPanel") as Canvas;
            Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;
            StackPanel albumPanel = MainWindow.s_MainWindow.FindName("AlbumPanel") as StackPanel;

            if (m_WorkMode == WORKMODEMOVE)
            {
                // 获取记录在3A碎片图片列表中的位置
                Point imagePt = args.Location;
                // The release point is converted into AlbumPanel coordinates to test for a drop,
                // with the same -20 margin as the placeholder logic.
                imagePt = MainWindow.s_MainWindow.TranslatePoint(imagePt, albumPanel);

                if (imagePt.Y > -20)
                {
                    // 工作图片停在了3A碎片图片列表中，设置图片的大小成列表图片的大小
                    int hIndex = m_PreScrollThumbIndex;
                    
                    if (m_PreScrollThumbImage != null)
                    {
                        m_PreScrollThumbSB.Stop();

                        albumPanel.Children.Remove(m_PreScrollThumbImage);

                        m_PreScrollThumbImage = null;
                        m_PreScrollThumbIndex = -1;
                    }

                    if (hIndex == -1)
                    {
                        hIndex = albumPanel.Children.Count;
                    }

                    // A new ThumbnailImage with the same Index takes this image's place. If its
                    // own source is not ready, it borrows this image's Source so it does not
                    // appear blank.
                    ThumbnailImage ti = new ThumbnailImage();
                    ti.Index = this.Index;
                    ti.UpdateImageSource();
                    ti.UpdateSize(MainWindow.THUMBNAILSIZE, MainWindow.THUMBNAILSIZE, false);

                    if (ti.Source == null)
                    {
                        ti.Source = this.Source;
                    }

                    ti.Margin = new Thickness(MainWindow.THUMB_MARGIN_LEFT, 0, 0, 0);
                    albumPanel.Children.Insert(hIndex, ti);
                    workPanel.Children.Remove(this);

                    // The full-size bitmap reference is dropped now that the image is no longer on
                    // the work panel.
                    ImageData data = GetImageData();

                    if (data != null)
                    {
                        data.WorkImage = null;
                    }

                    // The new thumbnail fades in from 0 to 1 opacity. It is begun on AlbumPanel,
                    // as controllable.
                    DoubleAnimation da = new DoubleAnimation();
                    da.Duration = new Duration(TimeSpan.FromSeconds(MainWindow.FADEINTHUMBIMAGEAMTDURATION));

                    Storyboard.SetTarget(da, ti);
                    Storyboard.SetTargetProperty(da, new PropertyPath(TouchedImage.OpacityProperty));

                    da.From = 0.0;
                    da.To = 1.0;

                    Storyboard sb = new Storyboard();
                    sb.Children.Add(da);
                    sb.Completed += new EventHandler(ScrollThumbSBCompleted);
                    sb.Begin(albumPanel, HandoffBehavior.SnapshotAndReplace, true);
                }
                else
                {
                    // 如果移动上次触摸点到当前触摸点的距离大于5，则认为发生惯性滑动现象

                    // 设置图片工作态的最终状位置和姿态矩阵，包含平移和旋转信息
                    MatrixTransform mt = this.RenderTransform as MatrixTransform;
                    // The pose at release is the start of any bounce or fling animation built
                    // below.
                    Matrix finalResultMatrix = new Matrix();
                    finalResultMatrix.Append(mt.Matrix);

                    Point startPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.DownPoint, workPanel);
                    Point endPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, workPanel);

                    // The wall runs from the WorkPanel origin across the full RootPanel width,
                    // down to 20 px above the album.
                    Point workPanelLocation = new Point(0, 0);

                    Point albumPanelLocation = new Point(0, -20);
                    albumPanelLocation = albumPanel.TranslatePoint(albumPanelLocation, workPanel);

                    Size allowEnableSize = new Size(rootPanel.ActualWidth, albumPanelLocation.Y);

                    Rect wallRect = new Rect(workPanelLocation, allowEnableSize);

                    // 计算4个角的坐标

                    Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                    double width = this.ActualWidth;
                    double height = this.ActualHeight;
                    Point imageCenterPt = new Point(location.X + this.Width / 2, location.Y + this.Height / 2);

                    // The corners use ActualWidth and ActualHeight in centred coordinates. After
                    // the release matrix is applied, they are shifted by the layout centre into
                    // WorkPanel coordinates.
                    Point[] points = new Point[4];
                    points[0] = new Point(-width / 2, -height / 2);
                    points[1] = new Point(width / 2, -height / 2);
                    points[2] = new Point(width / 2, height / 2);
                    points[3] = new Point(-width / 2, height / 2);

                    for (int i = 0; i < 4; i++)
                    {
                        points[i] = finalResultMatrix.Transform(points[i]);
                        points[i].X += imageCenterPt.X;
                        points[i].Y += imageCenterPt.Y;
                    }

                    // With a zero proposed offset, the result is purely the correction needed if
                    // the image already hangs too far past the wall. A non-zero result means the
                    // image springs back and no fling is considered.
                    Point offsetPt = CalcReflectOffset(wallRect, points, 0, 0);
                    if (offsetPt.X != 0 || offsetPt.Y != 0)
                    {
                        // The speed is chosen so the image comes to rest exactly at the corrected
                        // pose, and it is split along the offset direction. Example: offset
                        // (300,400) gives a distance of 500, v = √(2*400*500) ≈ 632 and t ≈ 1.58
                        // s, with vx ≈ 379, vy ≈ 506, xa = -240 and ya = -320.
                        double offset = Math.Sqrt(offsetPt.X * offsetPt.X + offsetPt.Y * offsetPt.Y);

                        double v = WorkImage.CalcInitialV(WorkImage.WORKIMAGEMOVEACCELERATION, offset);
                        double t = WorkImage.CalcDurationByS(WorkImage.WORKIMAGEMOVEACCELERATION, offset);

                        double vx = v * offsetPt.X / offset;
                        double vy = v * offsetPt.Y / offset;

                        double xa = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(offsetPt.X)) / offset;
                        double ya = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(offsetPt.Y)) / offset;

                        MatrixAnimationUsingKeyFrames ma = new MatrixAnimationUsingKeyFrames();
                        ma.Duration = new Duration(TimeSpan.FromSeconds(t));
                        ma.KeyFrames = new MatrixKeyFrameCollection();

                        // The first key frame pins the current pose at time 0. The second holds
                        // the target pose with the per-axis speed, deceleration and duration for
                        // the TranslateMatrixKeyFrame.
                        KeyTime preKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0));
                        TranslateMatrixKeyFrame preFrame = new TranslateMatrixKeyFrame(finalResultMatrix, preKeyTime);
                        ma.KeyFrames.Add(preFrame);

                        Matrix offsetFinalResultMatrix = new Matrix();
                        offsetFinalResultMatrix.Append(mt.Matrix);
                        offsetFinalResultMatrix.OffsetX += offsetPt.X;
                        offsetFinalResultMatrix.OffsetY += offsetPt.Y;

                        KeyTime backKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t));
                        TranslateMatrixKeyFrame backFrame = new TranslateMatrixKeyFrame(offsetFinalResultMatrix, backKeyTime);
                        backFrame.Duration = t;
                        backFrame.XV = vx;
                        backFrame.YV = vy;
                        backFrame.XA = xa;
                        backFrame.YA = ya;
                        ma.KeyFrames.Add(backFrame);

                        Storyboard.SetTarget(ma, this);

                        // The property path "(0).(1)" resolves to this element's
                        // RenderTransform.Matrix, so the animation drives the MatrixTransform in
                        // place.
                        DependencyProperty[] propertyChain = new DependencyProperty[2];
                        propertyChain[0] = TouchedImage.RenderTransformProperty;
                        propertyChain[1] = MatrixTransform.MatrixProperty;
                        Storyboard.SetTargetProperty(ma, new PropertyPath("(0).(1)", propertyChain));

                        Storyboard sb = new Storyboard();
                        sb.Children.Add(ma);

                        sb.AccelerationRatio = 0;
                        sb.DecelerationRatio = 1;

                        sb.Completed += new EventHandler(WorkImageSBCompleted);
                       
                        sb.Begin(workPanel, HandoffBehavior.SnapshotAndReplace, true);
                    }
                    else
                    {
                        // A fling needs two move samples with a positive time gap and more than 5
                        // px of travel on one axis between them. Otherwise the image simply stays
                        // where it was released.
                        if (TouchInput.MoveTimestamp2 - TouchInput.MoveTimestamp1 > 0)
                        {                            
                            if (Math.Abs(TouchInput.MovePoint2.X - TouchInput.MovePoint1.X) > 5
                                || Math.Abs(TouchInput.MovePoint2.Y - TouchInput.MovePoint1.Y) > 5)
                            {
                                // The fling may overshoot the wall by up to MAXREFDIST on each
                                // side before it bounces back.
                                Rect refWallRect = wallRect;
                                refWallRect.Inflate(WorkImage.MAXREFDIST, WorkImage.MAXREFDIST);

                                startPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.MovePoint1, workPanel);
                                endPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.MovePoint2, workPanel);

                                double dis = Math.Sqrt((endPt.X - startPt.X) * (endPt.X - startPt.X) 
                                    + (endPt.Y - startPt.Y) * (endPt.Y - startPt.Y));
                                // Timestamps are in milliseconds, hence the factor of 1000.
                                // Example: 40 px in 10 ms gives 4000 px/s, which scaled by 0.35 is
                                // 1400 px/s, below the 1600 cap.
                                double v = dis / (TouchInput.MoveTimestamp2 - TouchInput.MoveTimestamp1) * 1000;
                                v *= WORKIMAGEMOVEVRATE;

                                if (v > WORKIMAGEMOVEMAXV)
                                {
                                    v = WORKIMAGEMOVEMAXV;
                                }

                                // This is the free stopping distance, split along the last move
                                // direction. At 1400 px/s it is 1400*3.5 - 200*12.25 = 2450 px.
                                double stopOffset = WorkImage.CalcDistance(WorkImage.WORKIMAGEMOVEACCELERATION, v);
                                double offsetX = stopOffset * (endPt.X - startPt.X) / dis;
                                double offsetY = stopOffset * (endPt.Y - startPt.Y) / dis;

                                // 考虑到时间已经过去，需要重新计算距离和时间，保证停止时四个角部一定在墙壁内
                                offsetPt = WorkImage.CalcReflectOffset(refWallRect, points, offsetX, offsetY);

                                Point finalOffset = WorkImage.CalcReflectOffset(wallRect, points, offsetX, offsetY);

                                double offset = Math.Sqrt(offsetPt.X * offsetPt.X + offsetPt.Y * offsetPt.Y);
                                // CalcTime gives the time to cover the possibly shortened fling
                                // distance from speed v while braking. When the clamp did not
                                // shorten it, this is the full braking time.
                                double tt1 = WorkImage.CalcTime(WorkImage.WORKIMAGEMOVEACCELERATION, v, offset);

                                double vx = v * offsetPt.X / offset;
                                double vy = v * offsetPt.Y / offset;

                                double xa = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(offsetPt.X)) / offset;
                                double ya = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(offsetPt.Y)) / offset;

                                MatrixAnimationUsingKeyFrames ma = new MatrixAnimationUsingKeyFrames();
                                ma.KeyFrames = new MatrixKeyFrameCollection();

                                KeyTime preKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0));
                                TranslateMatrixKeyFrame preFrame = new TranslateMatrixKeyFrame(finalResultMatrix, preKeyTime);
                                ma.KeyFrames.Add(preFrame);

                                Matrix offsetFinalResultMatrix = new Matrix();
                                offsetFinalResultMatrix.Append(mt.Matrix);
                                offsetFinalResultMatrix.OffsetX += offsetPt.X;
                                offsetFinalResultMatrix.OffsetY += offsetPt.Y;

                                KeyTime flingKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(tt1));
                                TranslateMatrixKeyFrame flingFrame = new TranslateMatrixKeyFrame(offsetFinalResultMatrix, flingKeyTime);
                                flingFrame.Duration = tt1;
                                flingFrame.XV = vx;
                                flingFrame.YV = vy;
                                flingFrame.XA = xa;
                                flingFrame.YA = ya;
                                ma.KeyFrames.Add(flingFrame);

                                // If the overshoot point differs from the allowed pose, a second
                                // leg is appended. It starts at tt1, covers the remaining gap
                                // decelerating to rest, and lasts tt2.
                                double tt2 = 0.0;
                                // 如果最后位置不在最佳位置时需要反弹回来。
                                if (offsetPt.X != finalOffset.X || offsetPt.Y != finalOffset.Y)
                                {
                                    Matrix offset2FinalResultMatrix = new Matrix();
                                    offset2FinalResultMatrix.Append(mt.Matrix);
                                    offset2FinalResultMatrix.OffsetX +=  finalOffset.X;
                                    offset2FinalResultMatrix.OffsetY +=  finalOffset.Y;

                                    // finalOffset becomes the vector from the overshoot point to
                                    // the settle point. The key frame's target matrix was already
                                    // built from the absolute value above.
                                    finalOffset.X = finalOffset.X - offsetPt.X;
                                    finalOffset.Y = finalOffset.Y - offsetPt.Y;
                                    offset = Math.Sqrt(finalOffset.X * finalOffset.X + finalOffset.Y * finalOffset.Y);
                                    double v1 = WorkImage.CalcInitialV(WorkImage.WORKIMAGEMOVEACCELERATION, offset);

                                    tt2 = WorkImage.CalcDurationByS(WorkImage.WORKIMAGEMOVEACCELERATION, offset);

                                    double vx1 = v1 * finalOffset.X / offset;
                                    double vy1 = v1 * finalOffset.Y / offset;

                                    double xa2 = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(finalOffset.X)) / offset;
                                    double ya2 = (WorkImage.WORKIMAGEMOVEACCELERATION * Math.Abs(finalOffset.Y)) / offset;

                                    KeyTime backKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(tt1 + tt2));
                                    TranslateMatrixKeyFrame backFrame = new TranslateMatrixKeyFrame(offset2FinalResultMatrix, backKeyTime);
                                    backFrame.Duration = tt2;
                                    backFrame.XV = vx1;
                                    backFrame.YV = vy1;
                                    backFrame.XA = xa2;
                                    backFrame.YA = ya2;
                                    ma.KeyFrames.Add(backFrame);
                                }

                                // The total duration spans both legs. tt2 stays 0 when there is no
                                // bounce.
                                ma.Duration = new Duration(TimeSpan.FromSeconds(tt1 + tt2));

                                Storyboard.SetTarget(ma, this);

                                DependencyProperty[] propertyChain = new DependencyProperty[2];
                                propertyChain[0] = TouchedImage.RenderTransformProperty;
                                propertyChain[1] = MatrixTransform.MatrixProperty;
                                Storyboard.SetTargetProperty(ma, new PropertyPath("(0).(1)", propertyChain));

                                Storyboard sb = new Storyboard();
                                sb.Children.Add(ma);

                                sb.AccelerationRatio = 0;
                                sb.DecelerationRatio = 1;

                                sb.Completed += new EventHandler(WorkImageSBCompleted);
                                
                                sb.Begin(workPanel, HandoffBehavior.SnapshotAndReplace, true);
                            }
                        }
                    }
                }
            }
            else if (m_WorkMode == WORKMODEROTATE)
            {
                // 如果转速大于1600度，则替换成1600
                if (TouchInput.MoveTimestamp2 - TouchInput.MoveTimestamp1 > 0)
                {
                    
                    if (Math.Abs(TouchInput.MovePoint2.X - TouchInput.MovePoint1.X) > 5
                        || Math.Abs(TouchInput.MovePoint2.Y - TouchInput.MovePoint1.Y) > 5)
                    {
                        MatrixAnimationUsingKeyFrames ma = new MatrixAnimationUsingKeyFrames();
                        ma.KeyFrames = new MatrixKeyFrameCollection();

                        MatrixTransform mt = this.RenderTransform as MatrixTransform;
                        Matrix finalResultMatrix = new Matrix();
                        finalResultMatrix.Append(mt.Matrix);

                        KeyTime preKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.0));
                        RotateMatrixKeyFrame preFrame = new RotateMatrixKeyFrame(finalResultMatrix, preKeyTime);
                        ma.KeyFrames.Add(preFrame);

                        Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
                        double width = this.Width;
                        double height = this.Height;
                        Point imageCenterPt = new Point(location.X + width / 2, location.Y + height / 2);

                        imageCenterPt.X += this.m_Matrix.OffsetX;
                        imageCenterPt.Y += this.m_Matrix.OffsetY;

                        // 考虑如下两种情况：
                        // 当前点角度大且上一点角度小
                        // 当前点角度小且上一点角度大
                        if (m_Angle1 > 180)
                        {
                            m_Angle1 -= 360;
                        }

                        if (m_Angle2 > 180)
                        {
                            m_Angle2 -= 360;
                        }

                        // The sample gap is in milliseconds. The speed is scaled by 0.6 and capped
                        // at ±1600°/s, keeping its sign.
                        double rotateV = (m_Angle2 - m_Angle1) / (TouchInput.MoveTimestamp2 - TouchInput.MoveTimestamp1) * 1000;
                        rotateV *= WorkImage.WORKIMAGEROTATEVRATE;

                        if (Math.Abs(rotateV) > WorkImage.WORKIMAGEROTATEMAXV)
                        {
                            if (rotateV < 0)
                            {
                                rotateV = -WorkImage.WORKIMAGEROTATEMAXV;
                            }
                            else
                            {
                                rotateV = WorkImage.WORKIMAGEROTATEMAXV;
                            }
                        }
                        // CalcDistance works on |v|, so the sign of the spin is restored
                        // afterwards. The end pose is the release matrix turned by that angle
                        // about the image centre.
                        double totalAngle = WorkImage.CalcDistance(WorkImage.WORKIMAGEROTATEACCELERATION, rotateV);
                        if (rotateV < 0)
                        {
                            totalAngle = -totalAngle;
                        }
                        Matrix matrix = new Matrix();
                        matrix.Append(mt.Matrix);

                        double xOffset1 = matrix.OffsetX;
                        double yOffset1 = matrix.OffsetY;

                        matrix.Translate(-xOffset1, -yOffset1);
                        matrix.Rotate(totalAngle);

                        matrix.Translate(xOffset1, yOffset1);

                        // The spin lasts exactly as long as braking from rotateV to rest at
                        // 360°/s².
                        double tt = WorkImage.CalcDurationByV(WorkImage.WORKIMAGEROTATEACCELERATION, rotateV);

                        KeyTime spinKeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(tt));
                        RotateMatrixKeyFrame spinFrame = new RotateMatrixKeyFrame(matrix, spinKeyTime);
                        spinFrame.A = WorkImage.WORKIMAGEROTATEACCELERATION;
                        spinFrame.V = rotateV;
                        spinFrame.Duration = tt;
                        ma.KeyFrames.Add(spinFrame);

                        ma.Duration = new Duration(TimeSpan.FromSeconds(tt));

                        Storyboard.SetTarget(ma, this);

                        DependencyProperty[] propertyChain = new DependencyProperty[2];
                        propertyChain[0] = TouchedImage.RenderTransformProperty;
                        propertyChain[1] = MatrixTransform.MatrixProperty;
                        Storyboard.SetTargetProperty(ma, new PropertyPath("(0).(1)", propertyChain));

                        // This storyboard is kept in m_WorkSB, so a later TouchDown can freeze the
                        // spinning image at its current angle and stop the animation.
                        m_WorkSB = new Storyboard();
                        m_WorkSB.Children.Add(ma);

                        m_WorkSB.AccelerationRatio = 0;
                        m_WorkSB.DecelerationRatio = 1;

                        m_WorkSB.Completed += new EventHandler(WorkImageSBCompleted);

                        m_WorkSB.Begin(workPanel, HandoffBehavior.SnapshotAndReplace, true);
                    }
                }
            }            

            // A tap, or a gesture that never hid the tool, shows the zoom tool near the release
            // point. The tool is kept 10 px off the finger and above the album line. It flips to
            // the left or upward when the 130x57 panel would cross the WorkPanel's right edge or
            // the album top. Example: with a panel width of 1000 and a release at X 900, 910 + 130
            // > 1000, so X becomes 910 - 150 = 760.
            if (WorkImage.m_ShouldHideTool == false)
            {
                Point newPt = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, workPanel);

                // 如果不允许缩放操作菜单进入album菜单区域
                Point albumPanelLocation = new Point(0, -20);
                albumPanelLocation = albumPanel.TranslatePoint(albumPanelLocation, workPanel);
                if (newPt.Y > albumPanelLocation.Y)
                {
                    newPt.Y = albumPanelLocation.Y;
                }

                double off = 10;

                newPt.X += off;
                newPt.Y += off;

                if (newPt.X + 130 > workPanel.ActualWidth)
                {
                    newPt.X -= (130 + 2 * off);
                }

                if (newPt.Y + 57 > albumPanelLocation.Y)
                {
                    newPt.Y -= (57 + 2 * off);
                }

                // ShowZoomTool positions the panel in RootPanel coordinates.
                newPt = workPanel.TranslatePoint(newPt, rootPanel);

                WorkImage.ShowZoomTool(newPt);
                MainWindow.s_MainWindow.StartHideToolTimer();
                // The image is selected before UpdateZoomBtn runs, so the button states reflect
                // this image's zoom limits.
                WorkImage.s_ZoomImage = this;
                WorkImage.UpdateZoomBtn();
            }
            else
            {
                WorkImage.HideZoomTool();
                MainWindow.s_MainWindow.StopHideToolTimer();
            }

            // The mode and the shared flag are cleared so the next touch starts unclassified with
            // the tool allowed.
            m_WorkMode = WORKMODENONE;
            WorkImage.m_ShouldHideTool = false;
        }

        private void WorkImageSBCompleted(Object sender, EventArgs eArgs)
        {
        }

        private void ScrollThumbSBCompleted(Object sender, EventArgs eArgs)
        {
            StackPanel albumPanel = MainWindow.s_MainWindow.FindName("AlbumPanel") as StackPanel;
            albumPanel.Children.Remove(this);
        }

        /// <summary>
        /// A multi-touch gesture starts by hiding the tool, raising the image and clearing the zoom
        /// baseline. It also takes a fresh m_Matrix snapshot, which every zoom and rotate step is
        /// relative to.
        /// </summary>
        protected override void TouchGestureBegin(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            WorkImage.HideZoomTool();
            MainWindow.s_MainWindow.StopHideToolTimer();

            Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;
            workPanel.Children.Remove(this);
            workPanel.Children.Add(this);

            m_ZoomDistance = 0;
            MatrixTransform mt = this.RenderTransform as MatrixTransform;
            m_Matrix = mt.Matrix;

            WorkImage.m_ShouldHideTool = false;
        }

        protected override void TouchGestureEnd(object sender, RoutedEventArgs e)
        {
            m_ZoomDistance = 0;
            m_RotateCenter.X = m_RotateCenter.Y = 0;
        }

        protected override void TouchGestureZoom(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            TouchEventArgs args = e as TouchEventArgs;
            
            // The first zoom event only records args.Extra as the baseline. If that value is 0,
            // the next event records a baseline again.
            if (m_ZoomDistance == 0)
            {
                m_ZoomDistance = (uint) (args.Extra);
            }
            else
            {
                Matrix matrix = new Matrix();
                matrix.Append(m_Matrix);

                double xOffset = matrix.OffsetX;
                double yOffset = matrix.OffsetY;

                matrix.Translate(-xOffset, -yOffset);

                // The scale is relative to the snapshot, not to the previous frame. A baseline of
                // 200 followed by a value of 300 gives 1.5x the pose at gesture start.
                double rate = args.Extra / (double)m_ZoomDistance;
                matrix.Scale(rate, rate);
                matrix.Translate(xOffset, yOffset);

                MatrixTransform mt = new MatrixTransform();
                mt.Matrix = matrix;

                Point pt1 = new Point(-this.Width / 2, -this.Height / 2);
                pt1 = matrix.Transform(pt1);

                Point pt2 = new Point(this.Width / 2, this.Height / 2);
                pt2 = matrix.Transform(pt2);

                double distance = Math.Sqrt((pt1.X - pt2.X) * (pt1.X - pt2.X) + (pt1.Y - pt2.Y) * (pt1.Y - pt2.Y));
               
                double maxDistance = double.MaxValue;

                ImageData data = GetImageData();
                if (data != null)
                {
                    maxDistance = Math.Sqrt(data.ImageWidth * data.ImageWidth
                        + data.ImageHeight * data.ImageHeight);
                }

                // Frames that would leave the 230 to source-diagonal range are ignored, so the
                // image stays at the last accepted scale.
                if (distance >= WorkImage.MINZOOMDISTANCE && distance <= maxDistance)
                {
                    this.RenderTransform = mt;
                }
            }
        }

        protected override void TouchGestureRotate(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            
            TouchEventArgs args = e as TouchEventArgs;
            Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;

            // The pivot is fixed at the first rotate event of the gesture, so later finger drift
            // does not move it.
            if (m_RotateCenter.X == 0 && m_RotateCenter.Y == 0)
            {
                m_RotateCenter = MainWindow.s_MainWindow.TranslatePoint(TouchInput.CurrentPoint, workPanel);
            }

            Point location = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            double width = this.Width;
            double height = this.Height;
            Point imageCenterPt = new Point(location.X + width / 2, location.Y + height / 2);

            imageCenterPt.X += this.m_Matrix.OffsetX;
            imageCenterPt.Y += this.m_Matrix.OffsetY;

            // The pivot is expressed relative to the image centre, which is the layout centre plus
            // the snapshot translation. That matches the frame left after the translation is
            // removed below.
            Point aPt = new Point(m_RotateCenter.X - imageCenterPt.X, m_RotateCenter.Y - imageCenterPt.Y);

            double angle = args.Angle();

            Matrix matrix = new Matrix();
            matrix.Append(m_Matrix);

            double xOffset = matrix.OffsetX;
            double yOffset = matrix.OffsetY;

            matrix.Translate(-xOffset, -yOffset);
            // The angle is applied negated and in full to the snapshot, turning the image about
            // the first touch point rather than about its own centre.
            matrix.RotateAt(-angle, aPt.X, aPt.Y);
            matrix.Translate(xOffset, yOffset);

            MatrixTransform mt = new MatrixTransform();
            mt.Matrix = matrix;

            this.RenderTransform = mt;
        }

        protected override void TouchRUp(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;
            // Releasing a touch on the image brings it to the top of the WorkPanel.
            workPanel.Children.Remove(this);
            workPanel.Children.Add(this);
        }

        /// <summary>
        /// The wheel uses the same 1.3x step and size bounds as the zoom buttons. Any positive
        /// delta zooms in, and a delta of 0 does nothing.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            int delta = e.Delta;

            if (delta == 0)
            {
                return;
            }

            HideZoomTool();
            MainWindow.s_MainWindow.StopHideToolTimer();

            MatrixTransform mt = this.RenderTransform as MatrixTransform;
            Matrix matrix = new Matrix();
            matrix.Append(mt.Matrix);

            double xOffset = matrix.OffsetX;
            double yOffset = matrix.OffsetY;

            matrix.Translate(-xOffset, -yOffset);

            double rate = delta > 0 ? 1.3 : 1 / 1.3;
            matrix.Scale(rate, rate);
            matrix.Translate(xOffset, yOffset);

            Point pt1 = new Point(-this.Width / 2, -this.Height / 2);
            pt1 = matrix.Transform(pt1);

            Point pt2 = new Point(this.Width / 2, this.Height / 2);
            pt2 = matrix.Transform(pt2);

            double distance = Math.Sqrt((pt1.X - pt2.X) * (pt1.X - pt2.X) + (pt1.Y - pt2.Y) * (pt1.Y - pt2.Y));

            double maxDistance = double.MaxValue;

            ImageData data = GetImageData();
            if (data != null)
            {
                maxDistance = Math.Sqrt(data.ImageWidth * data.ImageWidth
                    + data.ImageHeight * data.ImageHeight);
            }

            if (distance >= WorkImage.MINZOOMDISTANCE && distance <= maxDistance)
            {
                MatrixTransform renderTransform = new MatrixTransform();
                renderTransform.Matrix = matrix;
                this.RenderTransform = renderTransform;
            }
        }

        protected override void TouchDoubleClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // A double tap hands this image's Index to MainWindow.SendImageIndexToPCAndExit.
            MainWindow.s_MainWindow.SendImageIndexToPCAndExit(this.Index);
        }
        protected override void QueryGestureStates(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The TouchDown logic is reused: it stops a running spin, raises the image, takes the
            // snapshot and picks the mode. The tool is then marked for hiding, so TouchUp will not
            // show it.
            this.TouchDown(sender, e);
            WorkImage.m_ShouldHideTool = true;
        }

    }
}
