/*
 * Lets a thumbnail in the album StackPanel be dragged sideways to scroll the album, or dragged out
 * to open the image in the work area. The first qualifying move decides which. A mostly horizontal
 * drag hands touch capture to AlbumPanel by raising a synthetic TOUCH_DOWN there. Otherwise a
 * TouchedImage copy is placed on RootPanel, follows the finger and grows as it rises. On release
 * the copy either becomes a WorkImage on WorkPanel while this thumbnail shrinks out of the album,
 * or animates back so BackToThumbSBCompleted can return Source and Index. m_DragImage and
 * m_BackToThumbSB carry this state between the handlers.
 */
using System;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PCPreview {

    internal class ThumbnailImage : TouchedImage {
        public const int WORKIMAGEPREVIEWINITSIZE = 320;
        /// <summary>
        /// Animation durations are in seconds, as passed to TimeSpan.FromSeconds.
        /// </summary>
        private const double BACKTOTHUMBAMTDURATION = 0.15;
        /// <summary>
        /// In pixels: the distance a touch must move on either axis before a drag mode is chosen,
        /// and the margin above AlbumPanel that a dropped copy must clear to open.
        /// </summary>
        public const double BACKTOTHUMBOFFSET = 20.0;
        private const double SCROLLTHUMBAMTDURATION = 0.15;
        private const double SIZEWORKIMAGEAMTDURATION = 0.2;

        /// <summary>
        /// Non-null only while a copy exists on RootPanel. TouchMove uses it to tell mode choice
        /// from dragging, and TouchUp uses it to know a copy must be settled.
        /// </summary>
        private TouchedImage m_DragImage = null;
        /// <summary>
        /// RootPanel position of the copy's top-left at drag start; later positions are this plus
        /// the finger's offset from DownPoint.
        /// </summary>
        private Point m_DragImageOrigin;
        /// <summary>
        /// Set while the return-to-thumbnail animation runs so that a new press can stop it;
        /// BackToThumbSBCompleted clears it.
        /// </summary>
        private Storyboard m_BackToThumbSB = null;

        // stackpanel can not be told we release by doit yet
        // then, in the TOUCH_DOWN handler, we check force state
        // TOUCH_RELEASE | TOUCH_RLEASE can not assure completeness
        // so TOUCH_RELEASE need be processed here (ThumbnailImage)
        private uint m_ForceWorkMode = MainWindow.WORKMODE_ALBUM;

        public ThumbnailImage() {
        }

        /// <summary>
        /// Setting this to WORKMODE_WORK makes the next drag skip the threshold and direction test;
        /// TouchUp resets it to WORKMODE_ALBUM.
        /// </summary>
        public uint ForceWorkMode {
            get {
                return m_ForceWorkMode;
            }

            set {
                m_ForceWorkMode = value;
            }
        }

        /// <summary>
        /// Uses the thumbnail bitmap when it exists and stops there. Without it, shows the work
        /// bitmap or nothing and calls PushReadThumbImageTask, once for each call made before
        /// ThumbImage is set. An Index below zero shows nothing.
        /// </summary>
        public override void UpdateImageSource() {
            ImageData imageData = GetImageData();
            if (imageData != null) {
                if (imageData.ThumbImage != null) {
                    Source = imageData.ThumbImage;
                    return;
                } else if (imageData.WorkImage != null) {
                    Source = imageData.WorkImage;
                } else {
                    Source = null;
                }

                MainWindow.s_MainWindow.PushReadThumbImageTask(imageData);
            } else {
                Source = null;
            }
        }

        /// <summary>
        /// A new press first stops any return animation and finishes it at once through
        /// BackToThumbSBCompleted, so a thumbnail caught mid-return gets its Source and Index back
        /// before the next drag.
        /// </summary>
        protected override void TouchDown(object sender, RoutedEventArgs e) {
            // tell stackpanel to cancel scrolling
            e.Handled = true;
            MainWindow.s_MainWindow.StopScrollThumbAmt();

            if (m_BackToThumbSB != null) {
                Canvas rootPanel = MainWindow.s_MainWindow.
                        FindName("RootPanel") as Canvas;
                // Stop and Remove take RootPanel because that is the containing object the
                // storyboard was begun on as controllable.
                m_BackToThumbSB.Stop(rootPanel);
                m_BackToThumbSB.Remove(rootPanel);
            }

            // cancel previous back-to-thumb task
            BackToThumbSBCompleted(null, null);
            m_DragImage = null;

            // work into workmode immediatly, otherwise anthor
            // press would make quick-pane sliding dangerous
            if (Source == null) {
                // With no Source, because the image is not loaded or its copy is already out,
                // capture is cleared rather than held by this thumbnail.
                TouchInput.SetCapture(null);
            }
        }

        protected override void TouchMove(object sender, RoutedEventArgs e) {
            TouchEventArgs te = e as TouchEventArgs;
            e.Handled = true;

            // m_DragImage stays null until work mode is chosen, so each move until then repeats
            // the mode choice; mode -1 means no decision yet, and the move is ignored.
            if (m_DragImage == null) {
                int mode = -1;

                if (m_ForceWorkMode == MainWindow.WORKMODE_WORK) {
                    mode = MainWindow.WORKMODE_WORK;
                } else {
                    // Nothing is decided until the finger is more than BACKTOTHUMBOFFSET from
                    // DownPoint on either axis; a move of 15 across and 15 down still leaves mode
                    // at -1.
                    if (Math.Abs(TouchInput.CurrentPoint.X -
                                 TouchInput.DownPoint.X) > BACKTOTHUMBOFFSET ||
                        Math.Abs(TouchInput.CurrentPoint.Y -
                                 TouchInput.DownPoint.Y) > BACKTOTHUMBOFFSET) {
                        // Album scrolling wins only when horizontal travel divided by
                        // SCROLLTHUMBRATE exceeds vertical travel; otherwise the drag pulls the
                        // image out.
                        if (Math.Abs(TouchInput.CurrentPoint.X -
                                     TouchInput.DownPoint.X) / MainWindow.SCROLLTHUMBRATE >
                                Math.Abs(TouchInput.CurrentPoint.Y -
                                         TouchInput.DownPoint.Y)) {
                            mode = MainWindow.WORKMODE_ALBUM;
                        } else {
                            // An image with no bitmap yet cannot be pulled out, so mode stays -1
                            // and the next move tries again.
                            if (!IsPreparing())
                                mode = MainWindow.WORKMODE_WORK;
                        }
                    }
                }

                if (mode == MainWindow.WORKMODE_ALBUM) {
                    StackPanel albumPanel = this.Parent as StackPanel;

                    // capture the stackpanel instead of this because
                    // dragimage is not in visual tree then
                    // stackpanel must capture and send message to ourselves
                    // otherwise mesesge will be lost in dragimage
                    TouchInput.SetCapture(albumPanel);

                    // have to force work mode in advance
                    // otherwise album-panel will captured again and
                    // will slide one more finger down
                    MainWindow.s_MainWindow.ForceWorkMode =
                            MainWindow.WORKMODE_WORK;

                    // release ourselves from proceeded further touch messages
                    TouchEventArgs newTe = new TouchEventArgs(TouchInput.TouchEvent);
                    // The synthetic press starts at the current finger location, so AlbumPanel
                    // begins its own drag from there; it passes through TouchInput.HandlePointInfo
                    // before being raised.
                    newTe.Type = TouchEventArgs.TOUCH_DOWN;
                    newTe.Location = te.Location;
                    newTe.Source = albumPanel;
                    TouchInput.HandlePointInfo(newTe);

                    albumPanel.RaiseEvent(newTe);
                } else if (mode == MainWindow.WORKMODE_WORK &&
                           !IsPreparing()) {
                    // duplicate image from this
                    Canvas rootPanel = MainWindow.s_MainWindow.
                            FindName("RootPanel") as Canvas;

                    // TouchedImage's own UpdateImageSource clears Source, so the copy always falls
                    // back to this thumbnail's Source below; Index is copied so both resolve the
                    // same ImageData.
                    m_DragImage = new TouchedImage();

                    m_DragImage.Index = Index;
                    m_DragImage.UpdateImageSource();
                    if (m_DragImage.Source == null) {
                        m_DragImage.Source = Source;
                    }
                    m_DragImage.Stretch = Stretch.Uniform;
                    m_DragImage.Width = MainWindow.THUMBNAILSIZE;
                    m_DragImage.Height = MainWindow.THUMBNAILSIZE;

                    // Centres a THUMBNAILSIZE square inside this element, then converts to
                    // RootPanel coordinates; an element 20 wider than THUMBNAILSIZE puts the copy
                    // 10 in from its left.
                    m_DragImageOrigin = new Point(
                            (this.ActualWidth - m_DragImage.Width) / 2,
                            (this.ActualHeight - m_DragImage.Height) / 2);
                    m_DragImageOrigin = this.TranslatePoint(m_DragImageOrigin, rootPanel);

                    Canvas.SetLeft(m_DragImage, m_DragImageOrigin.X);
                    Canvas.SetTop(m_DragImage, m_DragImageOrigin.Y);

                    rootPanel.Children.Add(m_DragImage);

                    // the current one should not be dragged any more
                    Source = null;
                    // With Index -1, GetImageData returns null and IsPreparing is true, so this
                    // thumbnail cannot start a second pull-out; BackToThumbSBCompleted restores
                    // both values.
                    Index = -1;
                }
            } else {
                // Upward travel, clamped to 0..238, is added to both sides of the copy. Dragging
                // 100 up makes it THUMBNAILSIZE + 100 square, and dragging down keeps it at
                // THUMBNAILSIZE.
                double d = TouchInput.DownPoint.Y - TouchInput.CurrentPoint.Y;
                if (d > 238.0) {
                    d = 238.0;
                } else if (d < 0) {
                    d = 0;
                }

                m_DragImage.Width = MainWindow.THUMBNAILSIZE + d;
                m_DragImage.Height = MainWindow.THUMBNAILSIZE + d;

                // Subtracting d / 2 on each axis grows the copy evenly around its centre while it
                // follows the finger; at d = 100 the corner moves 50 up and 50 left.
                Canvas.SetLeft(m_DragImage,
                        m_DragImageOrigin.X + (TouchInput.CurrentPoint.X - TouchInput.DownPoint.X) -
                        (d / 2));
                Canvas.SetTop(m_DragImage,
                        m_DragImageOrigin.Y + (TouchInput.CurrentPoint.Y - TouchInput.DownPoint.Y) -
                        (d / 2));
            }
        }

        protected override void TouchUp(object sender, RoutedEventArgs e) {
            // hold the message in case of Default() is invoked
            e.Handled = true;

            if (m_DragImage != null) {
                Canvas rootPanel = MainWindow.s_MainWindow.FindName("RootPanel") as Canvas;
                Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;
                StackPanel albumPanel = MainWindow.s_MainWindow.FindName("AlbumPanel") as StackPanel;

                double ltop = Canvas.GetTop(m_DragImage);
                Point ap = new Point(0, 0);
                ap = albumPanel.TranslatePoint(ap, rootPanel);
                // Drop test: with both heights at 100 and top at 300, the value is 400, the copy's
                // bottom edge. The copy opens only if that edge lies more than BACKTOTHUMBOFFSET
                // above AlbumPanel's top in RootPanel coordinates.
                if (ltop + (m_DragImage.ActualHeight + m_DragImage.Height) / 2 <
                        ap.Y - BACKTOTHUMBOFFSET) {

                    WorkImage.HideZoomTool();
                    MainWindow.s_MainWindow.StopHideToolTimer();

                    Size initSize = WorkImage.CalcInitSize();

                    WorkImage workImage = new WorkImage();

                    workImage.Index = m_DragImage.Index;
                    workImage.UpdateImageSource();
                    if (workImage.Source == null) {
                        workImage.Source = m_DragImage.Source;
                    }
                    workImage.Stretch = Stretch.Uniform;
                    // With bEqualWH true, UpdateSize makes a square from the larger fitted side of
                    // the initial size; that side is kept in asWidth as the grow target before the
                    // image is resized again.
                    workImage.UpdateSize(initSize.Width, initSize.Height, true);
                    double asWidth = workImage.Width;

                    // need be adjusted relative to the Width
                    workImage.UpdateSize(m_DragImage.Width, m_DragImage.Height, true);
                    workImage.RenderTransformOrigin = new Point(0.5, 0.5);

                    Point location = new Point(Canvas.GetLeft(m_DragImage),
                                               Canvas.GetTop(m_DragImage));
                    location = rootPanel.TranslatePoint(location, workPanel);

                    // Moving left and up by half the size difference keeps the new image centred
                    // over the copy, in WorkPanel coordinates.
                    Canvas.SetLeft(workImage, location.X - (workImage.Width - m_DragImage.Width) / 2);
                    Canvas.SetTop(workImage, location.Y - (workImage.Height - m_DragImage.Height) / 2);

                    workPanel.Children.Add(workImage);

                    // StackPanel.WidthProperty is the inherited FrameworkElement.WidthProperty, so
                    // this shrinks this thumbnail's own Width to 0; on completion
                    // ScrollThumbSBCompleted removes it from AlbumPanel.
                    DoubleAnimation da = new DoubleAnimation();
                    da.Duration = new Duration(TimeSpan.FromSeconds(SCROLLTHUMBAMTDURATION));
                    Storyboard.SetTarget(da, this);
                    Storyboard.SetTargetProperty(da, new PropertyPath(
                            StackPanel.WidthProperty));
                    da.To = 0;

                    Storyboard sb = new Storyboard();
                    sb.Children.Add(da);

                    sb.Completed += new EventHandler(ScrollThumbSBCompleted);
                    sb.Begin(albumPanel,
                             HandoffBehavior.SnapshotAndReplace,
                             true);

                    // image size animation
                    da = new DoubleAnimation();
                    da.Duration = new Duration(TimeSpan.FromSeconds(SIZEWORKIMAGEAMTDURATION));
                    Storyboard.SetTarget(da, workImage);
                    Storyboard.SetTargetProperty(da, new PropertyPath(
                            StackPanel.WidthProperty));
                    da.To = asWidth;

                    DoubleAnimation da1 = new DoubleAnimation();
                    da1.Duration = new Duration(TimeSpan.FromSeconds(SIZEWORKIMAGEAMTDURATION));
                    Storyboard.SetTarget(da1, workImage);
                    Storyboard.SetTargetProperty(da1, new PropertyPath(
                            StackPanel.HeightProperty));
                    da1.To = asWidth;

                    DoubleAnimation da2 = new DoubleAnimation();
                    da2.Duration = new Duration(TimeSpan.FromSeconds(SIZEWORKIMAGEAMTDURATION));
                    Storyboard.SetTarget(da2, workImage);
                    Storyboard.SetTargetProperty(da2, new PropertyPath(Canvas.LeftProperty));
                    // Left and Top shift by half the growth to keep the centre fixed, so a copy
                    // 150 wide growing to 320 moves 85 left. Height also targets asWidth because
                    // the image is square.
                    da2.To = Canvas.GetLeft(workImage) - (asWidth - m_DragImage.Width) / 2;

                    DoubleAnimation da3 = new DoubleAnimation();
                    da3.Duration = new Duration(TimeSpan.FromSeconds(SIZEWORKIMAGEAMTDURATION));
                    Storyboard.SetTarget(da3, workImage);
                    Storyboard.SetTargetProperty(da3, new PropertyPath(Canvas.TopProperty));
                    da3.To = Canvas.GetTop(workImage) - (asWidth - m_DragImage.Height) / 2;

                    Storyboard sb1 = new Storyboard();
                    sb1.Children.Add(da);
                    sb1.Children.Add(da1);
                    sb1.Children.Add(da2);
                    sb1.Children.Add(da3);

                    sb1.Begin(workPanel,
                              HandoffBehavior.SnapshotAndReplace,
                              true);

                    // The copy is removed at once because the WorkImage now stands in its place; a
                    // null m_DragImage also makes BackToThumbSBCompleted do nothing.
                    rootPanel.Children.Remove(m_DragImage);
                    m_DragImage = null;
                } else {
                    // back to thumb position
                    Point backto = new Point(
                            (this.ActualWidth - MainWindow.THUMBNAILSIZE) / 2,
                            (this.ActualHeight - MainWindow.THUMBNAILSIZE) / 2);
                    // The return target is the same centred THUMBNAILSIZE square used as the drag
                    // origin, recomputed from the thumbnail's current layout.
                    backto = this.TranslatePoint(backto, rootPanel);

                    DoubleAnimation da = new DoubleAnimation();
                    da.Duration = new Duration(
                            TimeSpan.FromSeconds(BACKTOTHUMBAMTDURATION));
                    Storyboard.SetTarget(da, m_DragImage);
                    Storyboard.SetTargetProperty(da, new PropertyPath(Canvas.LeftProperty));
                    da.To = backto.X;

                    DoubleAnimation da1 = new DoubleAnimation();
                    da1.Duration = new Duration(
                            TimeSpan.FromSeconds(BACKTOTHUMBAMTDURATION));
                    Storyboard.SetTarget(da1, m_DragImage);
                    Storyboard.SetTargetProperty(da1, new PropertyPath(Canvas.TopProperty));
                    da1.To = backto.Y;

                    DoubleAnimation da2 = new DoubleAnimation();
                    da2.Duration = new Duration(
                            TimeSpan.FromSeconds(BACKTOTHUMBAMTDURATION));
                    Storyboard.SetTarget(da2, m_DragImage);
                    Storyboard.SetTargetProperty(da2, new PropertyPath(
                            Canvas.WidthProperty));
                    da2.To = MainWindow.THUMBNAILSIZE;

                    // if we are using height == width in Uniform mode,
                    // scale down is influenced by width, that h=w pretends
                    // meat outside left-up area
                    DoubleAnimation da3 = new DoubleAnimation();
                    da3.Duration = new Duration(
                            TimeSpan.FromSeconds(BACKTOTHUMBAMTDURATION));
                    Storyboard.SetTarget(da3, m_DragImage);
                    Storyboard.SetTargetProperty(da3, new PropertyPath(
                            Canvas.HeightProperty));
                    da3.To = MainWindow.THUMBNAILSIZE;

                    // Kept in the field so a press during the return can stop it; its Completed
                    // handler gives the image back to the thumbnail.
                    m_BackToThumbSB = new Storyboard();
                    m_BackToThumbSB.Children.Add(da);
                    m_BackToThumbSB.Children.Add(da1);
                    m_BackToThumbSB.Children.Add(da2);
                    m_BackToThumbSB.Children.Add(da3);
                    m_BackToThumbSB.Completed +=
                            new EventHandler(BackToThumbSBCompleted);

                    m_BackToThumbSB.Begin(rootPanel,
                                          HandoffBehavior.SnapshotAndReplace,
                                          true);
                }
            }

            // Runs after every release, whichever branch was taken, so a forced mode lasts for
            // only one touch.
            MainWindow.s_MainWindow.TryReflectAmt();
            m_ForceWorkMode = MainWindow.WORKMODE_ALBUM;
        }

        /// <summary>
        /// Gives the copy's Source and Index back to this thumbnail and removes the copy. TouchDown
        /// also calls it directly with null arguments, and a second call only clears
        /// m_BackToThumbSB.
        /// </summary>
        private void BackToThumbSBCompleted(object sender, EventArgs eArgs) {
            if (m_DragImage != null) {
                Source = m_DragImage.Source;
                Index = m_DragImage.Index;
                Canvas rootPanel = MainWindow.s_MainWindow.
                        FindName("RootPanel") as Canvas;
                rootPanel.Children.Remove(m_DragImage);
                m_DragImage = null;
            }

            m_BackToThumbSB = null;
        }

        private void ScrollThumbSBCompleted(object sender, EventArgs eArgs) {
            StackPanel albumPanel = MainWindow.s_MainWindow.
                FindName("AlbumPanel") as StackPanel;
            albumPanel.Children.Remove(this);
        }

        /// <summary>
        /// Replaces the copy with a WorkImage of the same size on WorkPanel and removes the copy
        /// from RootPanel; nothing happens without a copy.
        /// </summary>
        private void DragImageSBCompleted(object sender, EventArgs eArgs) {
            if (m_DragImage != null) {
                Canvas rootPanel = MainWindow.s_MainWindow.FindName("RootPanel") as Canvas;
                Canvas workPanel = MainWindow.s_MainWindow.FindName("WorkPanel") as Canvas;

                WorkImage workImage = new WorkImage();

                workImage.Index = m_DragImage.Index;
                workImage.UpdateImageSource();
                if (workImage.Source == null) {
                    workImage.Source = m_DragImage.Source;
                }
                workImage.Stretch = Stretch.Uniform;
                workImage.Width = m_DragImage.Width;
                workImage.Height = m_DragImage.Height;
                workImage.RenderTransformOrigin = new Point(0.5, 0.5);

                Canvas.SetLeft(workImage, Canvas.GetLeft(m_DragImage));
                Canvas.SetTop(workImage, Canvas.GetLeft(m_DragImage));

                workPanel.Children.Add(workImage);

                rootPanel.Children.Remove(m_DragImage);
                m_DragImage = null;
            }
        }

        // inherited gesture pass down
        protected override void QueryGestureStates(object sender, RoutedEventArgs e) {
            e.Handled = true;
            // A system gesture status query is handled as a fresh press, which stops scrolling and
            // any return animation.
            TouchDown(sender, e);
        }

        protected override void TouchDoubleClick(object sender, RoutedEventArgs e) {
            // do nothing
            e.Handled = true;
        }

    } // end of class ThumbnailImage

}
