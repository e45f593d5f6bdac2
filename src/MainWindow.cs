/*
 * Runs a full-window picture viewer with a large working image and a horizontally scrolling strip
 * of thumbnails, fed either by a folder named on the command line or by WM_COPYDATA commands from
 * a companion PC window. The PC side first sends a count with image sizes, which builds an
 * ImageData per picture, a WorkImage for index 0 and thumbnails for the rest. It then sends file
 * paths, each queued on one of two TaskThread workers whose results come back through
 * OnUpdateThumbImageData and OnUpdateWorkImageData on the UI thread. Touch on the strip drags it,
 * hands a vertical gesture to the thumbnail under the finger, or flings it with a decelerating
 * keyframe animation that springs back from the tray's edges. Mouse hover and press on the zoom
 * buttons drive WorkImage zooming through two DispatcherTimers, and closing stops both workers and
 * posts an exit notice to the PC window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace PCPreview
{
	public partial class MainWindow : Window
	{
		[DllImport("User32.dll", EntryPoint = "PostMessage")]
		extern static int PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
		
		/// <summary>
		/// Side length in pixels of each thumbnail, also used as the decode width for thumbnail
		/// bitmaps and as the hit-test width along the strip.
		/// </summary>
		public const int THUMBNAILSIZE = 82;
		public const int THUMB_MARGIN_LEFT = 8;
		/// <summary>
		/// A fling starts only when the last recorded finger move spans more than this many pixels
		/// horizontally.
		/// </summary>
		public const int THUMBSCROLLAMTMINLENGTH = 5;
		public const int THUMBSCROLLAMTMINTIME = 0;
		public const double FADEINWORKIMAGEAMTDURATION = 0.5;
		public const double FADEINTHUMBIMAGEAMTDURATION = 0.4;
		/// <summary>
		/// Divisor applied to the horizontal drag before comparing it with the vertical drag, so a
		/// horizontal scroll needs at least twice the vertical motion.
		/// </summary>
		public const double SCROLLTHUMBRATE = 2.0;
		public const double THUMBMOVEVRATE = 0.5;
		/// <summary>
		/// Fling speed cap, applied after the raw speed is scaled by THUMBMOVEVRATE.
		/// </summary>
		public const double THUMBMOVEMAXV = 1600;
		/// <summary>
		/// Negative acceleration shared by every strip animation; it sets how quickly a fling or
		/// spring-back slows to rest.
		/// </summary>
		public const double THUMBMOVEACCELERATION = -400;
		/// <summary>
		/// How far past either tray edge a fling may carry the strip before a second keyframe pulls
		/// it back to the edge.
		/// </summary>
		public const double THUMBMAXREFDIST = 150;
		// Modes that the strip and its thumbnails hand each other through ForceWorkMode: album is the
		// cleared value, work makes the receiver act at once (the strip scrolls, a thumbnail previews).
		public const int WORKMODE_ALBUM = 0;
		public const int WORKMODE_WORK = 1;
		/// <summary>
		/// Command IDs read from the first four bytes of a WM_COPYDATA payload in HandleCopyData.
		/// </summary>
		private const int PCPREVIEW_INIT_CMD = 1;
		private const int PCPREVIEW_FILE_CMD = 2;
		private const int POSTPCWNDMESSAGE = 32868;
		private const int NOTIFYEXITTOPC = 32869;
		/// <summary>
		/// Fires once, 2.5 s after the pointer leaves the zoom tool, and starts the fade-out in
		/// OnHideZoomTool.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer m_HideToolTimer;
		/// <summary>
		/// Auto-repeat timer for a held zoom button; m_ZoomFlag says which direction repeats.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer m_ZoomTimer;
		/// <summary>
		/// 0 when no zoom button is held, 1 while zoom-in is held, 2 while zoom-out is held.
		/// </summary>
		private int m_ZoomFlag;
		private Storyboard m_HideToolSB;
		/// <summary>
		/// Set in the constructor so other classes can reach the single window instance.
		/// </summary>
		public static MainWindow s_MainWindow;
		private TouchInput m_TouchInput;
		private TaskThread m_ReadThumbThread;
		private TaskThread m_ReadWorkImageThread;
		/// <summary>
		/// One entry per picture, indexed the same way as the Index of the WorkImage and
		/// ThumbnailImage elements; replaced wholesale by HandleCopyData and OpenPictures.
		/// </summary>
		public ImageData[] m_ImageDatas;
		/// <summary>
		/// Captured in the constructor, which runs on the UI thread, so work can be marshalled back
		/// to that thread.
		/// </summary>
		public SynchronizationContext m_MainThreadSC;
		/// <summary>
		/// Window handle of the PC program, taken from wParam of the init command and used as the
		/// target of every PostMessage.
		/// </summary>
		private IntPtr m_PCWind;
		/// <summary>
		/// Mode of the current strip touch: album until the gesture is classified, then work (strip
		/// scrolls) or 2 (gesture handed to a thumbnail, strip ignores the rest).
		/// </summary>
		private uint m_WorkMode;
		/// <summary>
		/// Mode a thumbnail can preset before raising a synthetic touch down; consumed and reset by
		/// the next touch down on the strip.
		/// </summary>
		private uint m_ForceWorkMode;
		/// <summary>
		/// Strip margin saved at touch down; drag offsets are added to this, not to the live
		/// margin.
		/// </summary>
		private Thickness m_AlbumPanelMargin;
		private StackPanel m_AlbumPanel;
		/// <summary>
		/// The running scroll storyboard, kept so a new touch can stop it and freeze the strip in
		/// place.
		/// </summary>
		private Storyboard m_AlbumScrollSB;
		
		/// <summary>
		/// Header of the init payload: command ID then file count, 8 bytes, followed in the buffer
		/// by one 8-byte width and height pair per file.
		/// </summary>
		private struct PCPreviewInit
		{
			public uint	cmdID;
			public uint	fileCount;
		};
		
		/// <summary>
		/// File payload: command ID, picture index and a fixed 260-character UTF-16 path padded
		/// with zeros, 528 bytes in all.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct PCPreviewFile
		{
			public	uint	cmdID;
			public	uint	index;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
			public char[]	filePath;
		};
		
		private struct SIZE
		{
			public int cx, cy;
		};
		
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public uint cbData;
			public IntPtr lpData;
		};
		
		/// <summary>
		/// Captures the UI SynchronizationContext and creates the two worker threads; they are only
		/// started once the window has loaded.
		/// </summary>
		public MainWindow()
		{
			MainWindow.s_MainWindow = this;
			this.InitializeComponent();
			
			this.Loaded += new RoutedEventHandler(this.WindowLoaded);
			this.SizeChanged += new SizeChangedEventHandler(this.WindowSizeChanged);
			this.m_MainThreadSC = SynchronizationContext.Current;
			
			m_ReadThumbThread = new TaskThread();
			m_ReadWorkImageThread = new TaskThread();
		}
		
		/// <summary>
		/// Stops both workers before telling the PC side the viewer is gone, then ends the whole
		/// application rather than just this window.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			m_ReadThumbThread.Exit();
			m_ReadWorkImageThread.Exit();
			SendExitMessageToPC();
			
			Application.Current.Shutdown();
		}
		
		/// <summary>
		/// Wires touch handling for the strip and exit button, optionally loads a folder, starts
		/// both workers and hooks hover and press handlers on the zoom tool images.
		/// </summary>
		private void WindowLoaded(object sender, RoutedEventArgs args)
		{
			m_TouchInput = new TouchInput(this);
			
			m_AlbumPanel = FindName("AlbumPanel") as StackPanel;
			m_AlbumPanel.AddHandler(TouchInput.TouchEvent, new RoutedEventHandler(this.AlbumPanelTouch));
			
			// Started with a folder path, the strip shows that folder's pictures; otherwise the
			// window waits for the PC program's commands.
			string[] commandArgs = Environment.GetCommandLineArgs();
			// The folder is loaded before the workers start; OpenPictures decodes its thumbnails
			// itself and queues no tasks.
			if( commandArgs.Length > 1 )
			{
				this.OpenPictures(Path.GetFullPath(commandArgs[1]));
			}
			
			Image exitImage = FindName("ExitImage") as Image;
			exitImage.AddHandler(TouchInput.TouchEvent, new RoutedEventHandler(this.ExitTouch));
			
			m_ReadThumbThread.Start();
			m_ReadWorkImageThread.Start();
			
			Image zoomImage = FindName("ZoomIn") as Image;
			zoomImage.MouseEnter += new MouseEventHandler(this.EnterZoomInImage);
			zoomImage.MouseLeave += new MouseEventHandler(this.LeaveZoomInImage);
			zoomImage.MouseLeftButtonDown += new MouseButtonEventHandler(this.ZoomInImageDown);
			zoomImage.MouseLeftButtonUp += new MouseButtonEventHandler(this.ZoomInImageUp);
			zoomImage = FindName("ZoomOut") as Image;
			zoomImage.MouseEnter += new MouseEventHandler(this.EnterZoomOutImage);
			zoomImage.MouseLeave += new MouseEventHandler(this.LeaveZoomOutImage);
			zoomImage.MouseLeftButtonDown += new MouseButtonEventHandler(this.ZoomOutImageDown);
			zoomImage.MouseLeftButtonUp += new MouseButtonEventHandler(this.ZoomOutImageUp);
			zoomImage = FindName("ToolBG") as Image;
			zoomImage.MouseEnter += new MouseEventHandler(this.EnterToolBkImage);
			zoomImage.MouseLeave += new MouseEventHandler(this.LeaveToolBkImage);
			
			Mouse.OverrideCursor = Cursors.Arrow;
		}
		
		/// <summary>
		/// Cancels a pending hide and stops a fade already running, so the tool stays visible while
		/// the pointer is on it.
		/// </summary>
		public void StopHideToolTimer()
		{
			if( m_HideToolTimer != null )
			{
				m_HideToolTimer.Stop();
			}
			m_HideToolTimer = null;
			
			if( m_HideToolSB != null )
			{
				Canvas rootPanel = FindName("RootPanel") as Canvas;
				m_HideToolSB.Stop(rootPanel);
			}
			m_HideToolSB = null;
		}
		
		/// <summary>
		/// Replaces any existing timer with a fresh one, so each call restarts the 2.5 s countdown
		/// from now.
		/// </summary>
		public void StartHideToolTimer()
		{
			if( m_HideToolTimer != null )
			{
				m_HideToolTimer.Stop();
			}
			m_HideToolTimer = new System.Windows.Threading.DispatcherTimer();
			m_HideToolTimer.Tick += new System.EventHandler(this.OnHideZoomTool);
			m_HideToolTimer.Interval = System.TimeSpan.FromSeconds(2.5);
			m_HideToolTimer.Start();
		}
		
		public void StopZoomTimer()
		{
			if( m_ZoomTimer != null )
			{
				m_ZoomTimer.Stop();
			}
			m_ZoomTimer = null;
		}
		
		/// <summary>
		/// The first tick comes after 0.35 s; OnZoomTimer then shortens the interval to 0.05 s,
		/// giving a press-and-hold repeat.
		/// </summary>
		public void StartZoomTimer()
		{
			if( m_ZoomTimer != null )
			{
				m_ZoomTimer.Stop();
			}
			m_ZoomTimer = new System.Windows.Threading.DispatcherTimer();
			m_ZoomTimer.Tick += new System.EventHandler(this.OnZoomTimer);
			m_ZoomTimer.Interval = System.TimeSpan.FromSeconds(0.35);
			m_ZoomTimer.Start();
		}
		
		/// <summary>
		/// One repeat step of a held zoom button, in the direction set by m_ZoomFlag.
		/// </summary>
		private void OnZoomTimer(object sender, EventArgs e)
		{
			if( m_ZoomTimer != null )
			{
				m_ZoomTimer.Interval = System.TimeSpan.FromSeconds(0.05);
			}
			
			if( m_ZoomFlag == 1 )
			{
				WorkImage.ZoomWorkImage(true);
				// Once no further zoom is possible, the button is dimmed to opacity 0.4, which marks
				// it disabled.
				if( !WorkImage.CanZoomWorkImage(true) )
				{
					Image zoomImage = FindName("ZoomIn") as Image;
					BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin.png"));
					zoomImage.Source = bmImage;
					zoomImage.Opacity = 0.4;
				}
			}
			else if( m_ZoomFlag == 2 )
			{
				WorkImage.ZoomWorkImage(false);
				if( !WorkImage.CanZoomWorkImage(false) )
				{
					Image zoomImage = FindName("ZoomOut") as Image;
					BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout.png"));
					zoomImage.Source = bmImage;
					zoomImage.Opacity = 0.4;
				}
			}
		}
		
		/// <summary>
		/// One-shot: the timer is discarded, then ToolPanel fades to opacity 0 over 0.4 s; the
		/// storyboard is begun controllable on RootPanel so StopHideToolTimer can stop it.
		/// </summary>
		private void OnHideZoomTool(object sender, EventArgs eArgs)
		{
			if( m_HideToolTimer != null )
			{
				m_HideToolTimer.Stop();
			}
			m_HideToolTimer = null;
			
			Canvas rootPanel = FindName("RootPanel") as Canvas;
			Canvas toolPanel = MainWindow.s_MainWindow.FindName("ToolPanel") as Canvas;
			DoubleAnimation toolOpacity = new DoubleAnimation();
        	toolOpacity.Duration = new Duration(System.TimeSpan.FromSeconds(MainWindow.FADEINTHUMBIMAGEAMTDURATION));
        	Storyboard.SetTarget(toolOpacity, toolPanel);
			Storyboard.SetTargetProperty(toolOpacity, new PropertyPath(Image.OpacityProperty));
			toolOpacity.To = 0.0;
			m_HideToolSB = new Storyboard();
			m_HideToolSB.Children.Add(toolOpacity);
			m_HideToolSB.Completed += new EventHandler(this.HideToolSBCompleted);
			m_HideToolSB.Begin(rootPanel, HandoffBehavior.SnapshotAndReplace, true);
		}
		
		/// <summary>
		/// Stopping the storyboard drops its held opacity; WorkImage.HideZoomTool then takes over
		/// hiding the tool.
		/// </summary>
		private void HideToolSBCompleted(object sender, EventArgs eArgs)
		{
			if( m_HideToolSB != null )
			{
				Canvas rootPanel = FindName("RootPanel") as Canvas;
				m_HideToolSB.Stop(rootPanel);
			}
			m_HideToolSB = null;
			
			WorkImage.HideZoomTool();
			this.StopHideToolTimer();
		}
		
		/// <summary>
		/// Hovering keeps the tool shown and swaps in the highlight image unless the button is
		/// dimmed as disabled.
		/// </summary>
		private void EnterZoomInImage(object sender, MouseEventArgs args)
		{
			this.StopHideToolTimer();
			
			WorkImage.ShowZoomTool(new Point(-1, -1));
			if( this.IsZoomInDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin_r.png"));
				zoomImage.Source = bmImage;
			}
		}
		
		/// <summary>
		/// Leaving restores the normal image, ends any held repeat and starts the countdown to hide
		/// the tool.
		/// </summary>
		private void LeaveZoomInImage(object sender, MouseEventArgs args)
		{
			if( this.IsZoomInDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin.png"));
				zoomImage.Source = bmImage;
			}
			m_ZoomFlag = 0;
			this.StopZoomTimer();
			this.StartHideToolTimer();
		}
		
		/// <summary>
		/// Disabled state is read from opacity alone: any value below 1.0 counts, matching the 0.4
		/// set when zooming can go no further.
		/// </summary>
		private bool IsZoomInDisable()
		{
			Image zoomImage = FindName("ZoomIn") as Image;
			if( zoomImage != null && zoomImage.Opacity < 1.0 )
			{
				return true;
			}
			return false;
		}
		
		private bool IsZoomOutDisable()
		{
			Image zoomImage = FindName("ZoomOut") as Image;
			if( zoomImage != null && zoomImage.Opacity < 1.0 )
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Zooms once at once, shows either the disabled or pressed image, re-enables zoom-out,
		/// then starts the hold-to-repeat timer.
		/// </summary>
		private void ZoomInImageDown(object sender, MouseButtonEventArgs args)
		{
			Image zoomImage = sender as Image;
			WorkImage.ZoomWorkImage(true);
			if( WorkImage.CanZoomWorkImage(true) == false )
			{
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin.png"));
				zoomImage.Source = bmImage;
				zoomImage.Opacity = 0.4;
			}
			else
			{
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin_d.png"));
				zoomImage.Source = bmImage;
			}
			
			Image zoomOutImage = FindName("ZoomOut") as Image;
			if( zoomOutImage != null )
			{
				// Zooming in always leaves room to zoom out, so the other button's disabled
				// opacity is cleared.
				zoomOutImage.Opacity = 1.0;
			}
			
			m_ZoomFlag = 1;
			this.StartZoomTimer();
		}
		
		/// <summary>
		/// Release ends the repeat and returns to the hover image unless zooming has reached its
		/// limit.
		/// </summary>
		private void ZoomInImageUp(object sender, MouseButtonEventArgs args)
		{
			if( this.IsZoomInDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomin_r.png"));
				zoomImage.Source = bmImage;
			}
			m_ZoomFlag = 0;
			this.StopZoomTimer();
		}
		
		private void EnterZoomOutImage(object sender, MouseEventArgs args)
		{
			this.StopHideToolTimer();
			
			WorkImage.ShowZoomTool(new Point(-1, -1));
			if( this.IsZoomOutDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout_r.png"));
				zoomImage.Source = bmImage;
			}
		}
		
		private void LeaveZoomOutImage(object sender, MouseEventArgs args)
		{
			if( this.IsZoomOutDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout.png"));
				zoomImage.Source = bmImage;
			}
			m_ZoomFlag = 0;
			this.StopZoomTimer();
			this.StartHideToolTimer();
		}
		
		/// <summary>
		/// Mirror of ZoomInImageDown for the zoom-out direction, with m_ZoomFlag 2.
		/// </summary>
		private void ZoomOutImageDown(object sender, MouseButtonEventArgs args)
		{
			Image zoomImage = sender as Image;
			WorkImage.ZoomWorkImage(false);
			if( WorkImage.CanZoomWorkImage(false) == false )
			{
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout.png"));
				zoomImage.Source = bmImage;
				zoomImage.Opacity = 0.4;
			}
			else
			{
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout_d.png"));
				zoomImage.Source = bmImage;
			}
			
			Image zoomInImage = FindName("ZoomIn") as Image;
			if( zoomInImage != null )
			{
				zoomInImage.Opacity = 1.0;
			}
			
			m_ZoomFlag = 2;
			this.StartZoomTimer();
		}
		
		private void ZoomOutImageUp(object sender, MouseButtonEventArgs args)
		{
			if( this.IsZoomOutDisable() == false )
			{
				Image zoomImage = sender as Image;
				BitmapImage bmImage = new BitmapImage(new Uri("pack://application:,,,/zoomout_r.png"));
				zoomImage.Source = bmImage;
			}
			m_ZoomFlag = 0;
			this.StopZoomTimer();
		}
		
		/// <summary>
		/// The tool background counts as part of the tool, so hovering it also cancels the hide.
		/// </summary>
		private void EnterToolBkImage(object sender, MouseEventArgs args)
		{
			this.StopHideToolTimer();
			
			WorkImage.ShowZoomTool(new Point(-1, -1));
		}
		
		private void LeaveToolBkImage(object sender, MouseEventArgs args)
		{
			this.StartHideToolTimer();
		}
		
		/// <summary>
		/// Pins the exit button 30 px from the right edge and 20 px from the top after every
		/// resize.
		/// </summary>
		private void WindowSizeChanged(object sender, SizeChangedEventArgs args)
		{
			Image exitImage = FindName("ExitImage") as Image;
			if( exitImage != null )
			{
				Size size = args.NewSize;
				
				Canvas.SetLeft(exitImage, (size.Width-exitImage.ActualWidth-30));
				Canvas.SetTop(exitImage, 20);
			}
		}
		
		/// <summary>
		/// Shrinks or grows rect in place to the largest width by height box of the same aspect
		/// that fits, centred in the original, and returns the scale factor; e.g. rect 0,0,200x100
		/// with 400x100 takes the else branch, giving ratio 0.5 and rect 0,25,200x50.
		/// </summary>
		public static double FitInRect(ref Rect rect, double width, double height)
		{
			double	moveH, moveV, boundsH, boundsV, ratio;
			
			// Cross-multiplied aspect test with no division: true when the rect is relatively
			// wider than the image, so height limits the fit.
			if( (rect.Width * height) > (rect.Height * width) )
			{//moveV, boundsV
				boundsV = rect.Height;
				ratio = boundsV / height;
				boundsH = ratio * width;
			}
			else
			{//moveH, boundsH
				boundsH = rect.Width;
				ratio = boundsH / width;
				boundsV = ratio * height;
			}
			moveH = rect.Left + (rect.Width-boundsH)/2.0;
			moveV = rect.Top + (rect.Height-boundsV)/2.0;
			
			rect.X = moveH;
			rect.Y = moveV;
			rect.Width = boundsH;
			rect.Height = boundsV;
			return ratio;
		}
		
		/// <summary>
		/// WM_COPYDATA handler; it always returns 1 and resets the cursor, whatever the command or
		/// whether it was accepted.
		/// </summary>
		public IntPtr HandleCopyData(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
			uint cmdID = 0;
			// Payloads shorter than four bytes or with no data leave cmdID 0, which matches
			// neither command and is ignored.
			if( cds.lpData != IntPtr.Zero && cds.cbData >= 4 )
			{
				cmdID = (uint)Marshal.ReadInt32(cds.lpData);
			}
			if( cmdID == MainWindow.PCPREVIEW_INIT_CMD && cds.cbData >= Marshal.SizeOf(typeof(PCPreviewInit)) )
			{//preview init
				m_PCWind = wParam;
				
				PCPreviewInit init = (PCPreviewInit)Marshal.PtrToStructure(cds.lpData, typeof(PCPreviewInit));
				Canvas rootPanel = FindName("RootPanel") as Canvas;
				Canvas workPanel = FindName("WorkPanel") as Canvas;
				Image prepareImg = FindName("Prepare") as Image;
				ImageSource prepareSrcImg = prepareImg.Source;
				// The size pairs start at byte 8, 8 bytes each, so the count must fit the buffer;
				// e.g. cbData 40 allows at most (40-8)/8 = 4 files, and a count of 0 builds
				// nothing.
				if( init.fileCount > 0 && init.fileCount <= (cds.cbData - 8) / 8 )
				{
					// A new init replaces m_ImageDatas but adds elements to the panels without
					// clearing what earlier commands put there.
					m_ImageDatas = new ImageData[init.fileCount];
					int index;
					for(index=0; index<init.fileCount; index++)
					{
						m_ImageDatas[index] = new ImageData();
						int imgWidth = Marshal.ReadInt32(cds.lpData, index*8+8);
						int imgHeight = Marshal.ReadInt32(cds.lpData, index*8+12);
						m_ImageDatas[index].ImageWidth = imgWidth;
						m_ImageDatas[index].ImageHeight = imgHeight;
					}
					Size workSize = WorkImage.CalcInitSize();
					
					// Index 0 becomes the large working image, hidden at opacity 0 until its
					// bitmap arrives.
					WorkImage workImage = new WorkImage();
					workImage.Index = 0;
					workImage.UpdateSize(workSize.Width, workSize.Height, true);
					workImage.Stretch = Stretch.Uniform;
					workImage.Source = null;
					workImage.Opacity = 0.0;
					workImage.RenderTransformOrigin = new Point(0.5, 0.5);
					workPanel.Children.Add(workImage);
					// Centred in the root panel, with 104 px kept out of the vertical centring.
					Canvas.SetTop(workImage, (rootPanel.ActualHeight-104-workImage.Height)/2);
					Canvas.SetLeft(workImage, (rootPanel.ActualWidth-workImage.Width)/2);
					
					// Thumbnails start at index 1, so strip position i holds Index i+1 and lookups
					// must go by Index, not position.
					for(index=1; index<init.fileCount; index++)
					{
						ThumbnailImage thumbImage = new ThumbnailImage();
						thumbImage.Index = index;
						thumbImage.UpdateSize(MainWindow.THUMBNAILSIZE, MainWindow.THUMBNAILSIZE, false);
						thumbImage.Margin = new Thickness(MainWindow.THUMB_MARGIN_LEFT, 0, 0, 0);
						thumbImage.Stretch = Stretch.Fill;
						thumbImage.Source = prepareSrcImg;
						m_AlbumPanel.Children.Add(thumbImage);
					}
				}
			}
			else if( cmdID == MainWindow.PCPREVIEW_FILE_CMD && cds.cbData >= Marshal.SizeOf(typeof(PCPreviewFile)) )
			{//preview file
				// file.index is unsigned, so the single bound check against the count covers every
				// bad index.
				PCPreviewFile file = (PCPreviewFile)Marshal.PtrToStructure(cds.lpData, typeof(PCPreviewFile));
				if( m_ImageDatas != null )
				{
					int count = m_ImageDatas.GetLength(0);
					if( file.index < count )
					{
						ImageData imageData = m_ImageDatas[file.index];
						int index, len = file.filePath.GetLength(0);
						// Path length is the position of the first zero character, or all 260
						// characters if none is present.
						for(index=0; index<len; index++)
						{
							if( file.filePath[index] == 0 )
							{
								break;
							}
						}
						imageData.FilePath = new string(file.filePath, 0, index);
						// A missing file leaves the path stored but queues nothing; each read task
						// is queued only for the element kind that shows that index.
						if( File.Exists(imageData.FilePath) )
						{
							if( this.FindThumbnailImageByIndex((int)file.index) != null )
							{
								this.PushReadThumbImageTask(imageData);
							}
							if( this.FindWorkImageByIndex((int)file.index) != null )
							{
								this.PushReadWorkImageTask(imageData);
							}
						}
					}
				}
			}
			Mouse.OverrideCursor = Cursors.Arrow;
			return new IntPtr(1);
		}
		
		/// <summary>
		/// Posts the chosen index as wParam, then closes; OnClosed follows with the exit notice, so
		/// the PC side receives the index message first.
		/// </summary>
		public void SendImageIndexToPCAndExit(int index)
		{
			PostMessage(m_PCWind, POSTPCWNDMESSAGE, new IntPtr(index), IntPtr.Zero);
			Exit();
		}
		
		public void SendExitMessageToPC()
		{
			PostMessage(m_PCWind, NOTIFYEXITTOPC, IntPtr.Zero, IntPtr.Zero);
		}
		
		/// <summary>
		/// Thumbnail decoding runs on its own worker so it never waits behind full-size image
		/// reads.
		/// </summary>
		public void PushReadThumbImageTask(ImageData imageData)
		{
			ReadThumbTaskItem task = new ReadThumbTaskItem(imageData);
			m_ReadThumbThread.AddTask(task);
		}
		
		public void PushReadWorkImageTask(ImageData imageData)
		{
			ReadImageTaskItem task = new ReadImageTaskItem(imageData);
			m_ReadWorkImageThread.AddTask(task);
		}
		
		/// <summary>
		/// Requires m_ImageDatas to be set; returns null for an index at or past the end.
		/// </summary>
		public ImageData GetImageDataByIndex(int index)
		{
			int count = m_ImageDatas.GetLength(0);
			if( index < count )
			{
				return m_ImageDatas[index];
			}
			return null;
		}
		
		/// <summary>
		/// Matches by reference, so only the exact ImageData object stored in the array is found;
		/// returns -1 otherwise.
		/// </summary>
		private int FindImageDataIndex(ImageData imageData)
		{
			int count = m_ImageDatas.GetLength(0);
			int index;
			for(index=0; index<count; index++)
			{
				if( imageData == m_ImageDatas[index] )
				{
					return index;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Linear search by the Index property, since position in the strip need not equal Index.
		/// </summary>
		private ThumbnailImage FindThumbnailImageByIndex(int index)
		{
			int count = m_AlbumPanel.Children.Count;
			int i;
			for(i=0; i<count; i++)
			{
				ThumbnailImage thumbImage = m_AlbumPanel.Children[i] as ThumbnailImage;
				if( thumbImage != null && index == thumbImage.Index )
				{
					return thumbImage;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Same search over WorkPanel's children, which also skips any that are not WorkImage.
		/// </summary>
		private WorkImage FindWorkImageByIndex(int index)
		{
			//workPanel
			Canvas workPanel = FindName("WorkPanel") as Canvas;
			
			int count = workPanel.Children.Count;
			int i;
			for(i=0; i<count; i++)
			{
				WorkImage workImage = workPanel.Children[i] as WorkImage;
				if( workImage != null && index == workImage.Index )
				{
					return workImage;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Its single object parameter matches a SynchronizationContext callback; it touches WPF
		/// elements, so it must run on the UI thread.
		/// </summary>
		public void OnUpdateThumbImageData(object state)
		{
			ImageData imageData = state as ImageData;
			int imageIndex = FindImageDataIndex(imageData);
			if( imageIndex >= 0 )
			{
				ThumbnailImage thumbImage = FindThumbnailImageByIndex(imageIndex);
				if( thumbImage != null && imageData.FilePath != null )
				{
					// The thumbnail is decoded at 82 px wide to keep memory small, then shown on
					// the thumbnail with that Index.
					imageData.ThumbImage = new BitmapImage();
					imageData.ThumbImage.BeginInit();
					imageData.ThumbImage.CacheOption = BitmapCacheOption.Default;
					imageData.ThumbImage.CreateOptions = BitmapCreateOptions.None;
					imageData.ThumbImage.DecodePixelWidth = MainWindow.THUMBNAILSIZE;
					imageData.ThumbImage.UriSource = new Uri(imageData.FilePath);
					imageData.ThumbImage.EndInit();
					
					thumbImage.Source = imageData.ThumbImage;
					
					// The 0.3-to-1.0 fade runs only for strip thumbnails whose picture has no
					// full-size bitmap yet.
					if( imageData.WorkImage == null && thumbImage.Index != 0 )
					{
						DoubleAnimation thumbOpacity = new DoubleAnimation();
						thumbOpacity.Duration = new Duration(System.TimeSpan.FromSeconds(MainWindow.FADEINTHUMBIMAGEAMTDURATION));
						Storyboard.SetTarget(thumbOpacity, thumbImage);
						Storyboard.SetTargetProperty(thumbOpacity, new PropertyPath(Image.OpacityProperty));
						thumbOpacity.From = 0.3;
						thumbOpacity.To = 1.0;
						
						Storyboard sb = new Storyboard();
						sb.Children.Add(thumbOpacity);
						sb.Begin(m_AlbumPanel, HandoffBehavior.SnapshotAndReplace, true);
					}
				}
			}
		}
		
		/// <summary>
		/// Loads the full-size bitmap for the WorkImage with the matching Index and shows it.
		/// </summary>
		public void OnUpdateWorkImageData(object state)
		{
			ImageData imageData = state as ImageData;
			int imageIndex = FindImageDataIndex(imageData);
			if( imageIndex >= 0 )
			{
				WorkImage workImage = FindWorkImageByIndex(imageIndex);
				if( workImage != null && imageData.FilePath != null )
				{
					imageData.WorkImage = new BitmapImage();
					imageData.WorkImage.BeginInit();
					imageData.WorkImage.CacheOption = BitmapCacheOption.Default;
					imageData.WorkImage.CreateOptions = BitmapCreateOptions.None;
					imageData.WorkImage.UriSource = new Uri(imageData.FilePath);
					imageData.WorkImage.EndInit();
					
					workImage.Source = imageData.WorkImage;
					
					// The working image fades in from its current opacity only when no thumbnail
					// bitmap exists for that picture.
					if( imageData.ThumbImage == null )
					{
						Canvas workPanel = FindName("WorkPanel") as Canvas;
						DoubleAnimation workingOpacity = new DoubleAnimation();
						workingOpacity.Duration = new Duration(System.TimeSpan.FromSeconds(MainWindow.FADEINWORKIMAGEAMTDURATION));
						Storyboard.SetTarget(workingOpacity, workImage);
						Storyboard.SetTargetProperty(workingOpacity, new PropertyPath(Image.OpacityProperty));
						workingOpacity.To = 1.0;
						
						Storyboard sb = new Storyboard();
						sb.Children.Add(workingOpacity);
						sb.Begin(workPanel, HandoffBehavior.SnapshotAndReplace, true);
					}
				}
			}
		}
		
		/// <summary>
		/// Rebuilds m_ImageDatas from the folder's .jpg files and resizes the strip to match,
		/// reusing existing thumbnails; a missing folder leaves everything unchanged.
		/// </summary>
		private void OpenPictures(string folderPath)
		{
			// Counted before the folder check so the strip can later be trimmed or grown to the
			// file count.
			int imageCount = m_AlbumPanel.Children.Count;
			if( !Directory.Exists(folderPath) )
			{
				return;
			}
			string[] paths = Directory.GetFiles(folderPath, "*.jpg");
			int count = paths.GetLength(0);
			
			m_ImageDatas = new ImageData[count];
			int index = 0;
			for(index=0; index<count; index++)
			{
				m_ImageDatas[index] = new ImageData();
				// Placeholder sizes; the loop below overwrites them from each decoded thumbnail.
				m_ImageDatas[index].ImageWidth = 8200;
				m_ImageDatas[index].ImageHeight = 8200;
			}
			
			ThumbnailImage thumbImage;
			// Extra thumbnails are removed from the end; missing ones are appended with Index
			// equal to their position, so here Index matches position.
			if( imageCount > count )
			{
				m_AlbumPanel.Children.RemoveRange(count, imageCount-count);
			}
			else if( imageCount < count )
			{
				for(; imageCount<count; imageCount++)
				{
					thumbImage = new ThumbnailImage();
					thumbImage.Index = imageCount;
					thumbImage.Margin = new Thickness(MainWindow.THUMB_MARGIN_LEFT, 0, 0, 0);
					thumbImage.Stretch = Stretch.Fill;
					thumbImage.Source = null;
					m_AlbumPanel.Children.Add(thumbImage);
				}
			}
			
			index = 0;
			foreach (string path in paths)
			{
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.CacheOption = BitmapCacheOption.Default;
				image.CreateOptions = BitmapCreateOptions.DelayCreation;
				image.DecodePixelWidth = MainWindow.THUMBNAILSIZE;
				image.UriSource = new Uri(path);
				image.EndInit();
				
				m_ImageDatas[index].ThumbImage = image;
				m_ImageDatas[index].FilePath = path;
				// Decoded width is 82, so the stored width is 8200 and the height is the
				// aspect-scaled decoded height times 100; e.g. a 4000x3000 picture gives about
				// 8200 by 6100.
				m_ImageDatas[index].ImageWidth = image.PixelWidth*100;
				m_ImageDatas[index].ImageHeight = image.PixelHeight*100;
				
				// Relies on the strip having exactly count thumbnails after the resize above, one
				// per path.
				thumbImage = m_AlbumPanel.Children[index++] as ThumbnailImage;
				thumbImage.UpdateImageSource();
				thumbImage.UpdateSize(MainWindow.THUMBNAILSIZE, MainWindow.THUMBNAILSIZE, false);
			}
		}
		
		private void Exit()
		{
			Close();
		}
		
		/// <summary>
		/// Only the lift of a touch on the exit button closes the window; down and move are
		/// ignored.
		/// </summary>
		private void ExitTouch(object sender, RoutedEventArgs ee)
		{
			TouchEventArgs e = ee as TouchEventArgs;
			uint type = e.Type;
			switch( type )
			{
			case TouchEventArgs.TOUCH_DOWN:
				break;
			case TouchEventArgs.TOUCH_MOVE:
				break;
			case TouchEventArgs.TOUCH_UP:
				Exit();
				break;
			}
		}
		
		/// <summary>
		/// Escape closes the window through the same path as the exit button.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if( e.Key == Key.Escape )
			{
				Exit();
			}
		}
		
		/// <summary>
		/// Read by the owner of a gesture and set by thumbnails before they pass a touch to the
		/// strip; the strip clears it on its next touch down.
		/// </summary>
		public uint ForceWorkMode
		{
			get
			{
				return m_ForceWorkMode;
			}
			set
			{
				m_ForceWorkMode = value;
			}
		}
		
		/// <summary>
		/// Halts a running fling or spring-back, leaving the strip at its current on-screen
		/// position.
		/// </summary>
		public void StopScrollThumbAmt()
		{
			if( m_AlbumScrollSB != null )
			{
				Canvas tray = FindName("Tray") as Canvas;
				// The animated margin is read before Stop drops it, so the strip stays where it is.
				Thickness bufThickness = m_AlbumPanel.Margin;
				m_AlbumScrollSB.Stop(tray);
				m_AlbumScrollSB = null;
				
				m_AlbumPanel.Margin = bufThickness;
			}
		}
		
		/// <summary>
		/// Routes the custom touch event by phase; the gesture-status query is treated as a touch
		/// down.
		/// </summary>
		private void AlbumPanelTouch(object sender, RoutedEventArgs ee)
		{
			TouchEventArgs e = ee as TouchEventArgs;
			uint type = e.Type;
			switch( type )
			{
			case TouchEventArgs.TOUCH_DOWN:
				this.AlbumPanelTouchDown(sender, e);
				break;
			case TouchEventArgs.TOUCH_MOVE:
				this.AlbumPanelTouchMove(sender, e);
				break;
			case TouchEventArgs.TOUCH_UP:
				this.AlbumPanelTouchUp(sender, e);
				break;
			case TouchEventArgs.TOUCH_QUERYSYSTEMGESTURESTATUS:
				this.AlbumPanelQueryGestureState(sender, e);
				break;
			}
		}
		
		/// <summary>
		/// Stops any scroll in progress, adopts the forced mode (album unless a thumbnail preset
		/// work) and records the drag origin margin.
		/// </summary>
		private void AlbumPanelTouchDown(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			this.StopScrollThumbAmt();
			this.m_WorkMode = this.m_ForceWorkMode;
			this.m_ForceWorkMode = MainWindow.WORKMODE_ALBUM;
			this.m_AlbumPanelMargin = m_AlbumPanel.Margin;
		}
		
		/// <summary>
		/// In album mode the gesture is classified once the finger moves more than 20 px; in work
		/// mode the strip follows the finger horizontally.
		/// </summary>
		private void AlbumPanelTouchMove(object sender, RoutedEventArgs ee)
		{
			TouchEventArgs e = ee as TouchEventArgs;
			e.Handled = true;
			
			if( this.m_WorkMode == MainWindow.WORKMODE_ALBUM )
			{
				if( Math.Abs(TouchInput.CurrentPoint.X-TouchInput.DownPoint.X) > 20 || Math.Abs(TouchInput.CurrentPoint.Y-TouchInput.DownPoint.Y) > 20 
				  )
				{
					// Horizontal motion halved must beat vertical motion; e.g. dx 60, dy 25 gives
					// 30 > 25 and scrolls, while dx 40, dy 25 gives 20 and hands off.
					if( Math.Abs(TouchInput.CurrentPoint.X-TouchInput.DownPoint.X) / MainWindow.SCROLLTHUMBRATE > Math.Abs(TouchInput.CurrentPoint.Y-TouchInput.DownPoint.Y) )
					{
						m_WorkMode = MainWindow.WORKMODE_WORK;
					}
					else
					{
						StackPanel albumPanel = FindName("AlbumPanel") as StackPanel;
						Point point = this.TranslatePoint(TouchInput.DownPoint, albumPanel);
						int index = 0;
						UIElementCollection elements = albumPanel.Children;
						int count = elements.Count;
						ThumbnailImage element = null;
						// Finds the first thumbnail whose right edge, offset plus 82, lies past
						// the touch point; if none does, index ends at count and nothing is handed
						// off.
						for(index=0; index<count; index++)
						{
							element = elements[index] as ThumbnailImage;
							Vector ptOffset = VisualTreeHelper.GetOffset(element);
							if( point.X < (ptOffset.X+MainWindow.THUMBNAILSIZE) )
							{
								break;
							}
						}
						if( index < elements.Count )
						{
							// The thumbnail gets capture and a synthetic TOUCH_DOWN with
							// ForceWorkMode set to WORKMODE_WORK, so it takes over the rest of
							// this touch.
							TouchInput.SetCapture(element);
							
							element.ForceWorkMode = MainWindow.WORKMODE_WORK;
							TouchEventArgs args = new TouchEventArgs(TouchInput.TouchEvent);
							args.Type = TouchEventArgs.TOUCH_DOWN;
							args.Location = e.Location;
							args.Source = element;
							TouchInput.HandlePointInfo(args);
							element.RaiseEvent(args);
						}
						// Mode 2 matches neither album nor work, so the strip ignores further
						// moves and the touch up of this gesture.
						m_WorkMode = 2;
					}
				}
			}
			if( m_WorkMode == MainWindow.WORKMODE_WORK )
			{
				// Offset from the saved origin, not the live margin, so repeated moves do not
				// accumulate.
				Thickness bufThickness = m_AlbumPanelMargin;
				bufThickness.Left += TouchInput.CurrentPoint.X-TouchInput.DownPoint.X;
				m_AlbumPanel.Margin = bufThickness;
			}
		}
		
		/// <summary>
		/// Adjusts offset so the strip's left edge does not go past wallPoint.X and its right edge
		/// does not stop short of wallPoint.Y; the left check runs last and wins. E.g. walls 0 and
		/// 800, margin -500, width 1000, offset 0 gives 300; margin 0, width 400 gives 400 then 0,
		/// so a short strip stays pinned left.
		/// </summary>
		public static double CalcThumbReflectOffset(Point wallPoint, double marginLeft, double albumPanelWidth, double offset)
		{
			double outOffset = offset;
			
			if( (marginLeft+outOffset+albumPanelWidth) < wallPoint.Y )//right
			{
				outOffset = wallPoint.Y-marginLeft-albumPanelWidth;
			}
			if( (marginLeft+outOffset) > wallPoint.X )//left
			{
				outOffset = wallPoint.X-marginLeft;
			}
			return outOffset;
		}
		
		/// <summary>
		/// Springs the strip back inside the tray if it sits past either edge; does nothing when it
		/// is already in range.
		/// </summary>
		public void TryReflectAmt()
		{
			Canvas tray = FindName("Tray") as Canvas;
			Point wallPoint = new Point(0, tray.ActualWidth);
			double refOffset = MainWindow.CalcThumbReflectOffset(wallPoint, m_AlbumPanel.Margin.Left, m_AlbumPanel.ActualWidth, 0);
			
			if( refOffset != 0 )
			{
				// Start speed and duration for a deceleration covering exactly the overshoot; the
				// speed is signed to match the move's direction.
				double refV = WorkImage.CalcInitialV(MainWindow.THUMBMOVEACCELERATION, Math.Abs(refOffset));
				if( refOffset < 0 )
				{
					refV = -refV;
				}
				double seconds = WorkImage.CalcDurationByS(MainWindow.THUMBMOVEACCELERATION, Math.Abs(refOffset));
				
				ThicknessAnimationUsingKeyFrames move = new ThicknessAnimationUsingKeyFrames();
				move.Duration = new Duration(System.TimeSpan.FromSeconds(seconds));
				move.KeyFrames = new ThicknessKeyFrameCollection();
				KeyTime keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0));
				AThicknessKeyFrame thicknessframe = new AThicknessKeyFrame(m_AlbumPanel.Margin, keyTime);
				move.KeyFrames.Add(thicknessframe);
				
				Thickness newThick = m_AlbumPanel.Margin;
				newThick.Left += refOffset;
				keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(seconds));
				thicknessframe = new AThicknessKeyFrame(newThick, keyTime);
				thicknessframe.Duration = seconds;
				thicknessframe.V = refV;
				thicknessframe.A = MainWindow.THUMBMOVEACCELERATION;
				move.KeyFrames.Add(thicknessframe);
				
				// Targeted by name and begun on the tray as a controllable storyboard, which lets
				// StopScrollThumbAmt stop it by passing the same tray.
				Storyboard.SetTargetName(move, "AlbumPanel");
				Storyboard.SetTargetProperty(move, new PropertyPath(FrameworkElement.MarginProperty));
				m_AlbumScrollSB = new Storyboard();
				m_AlbumScrollSB.AccelerationRatio = 0.0;
				m_AlbumScrollSB.DecelerationRatio = 1.0;
				m_AlbumScrollSB.Children.Add(move);
				m_AlbumScrollSB.Begin(tray, HandoffBehavior.SnapshotAndReplace, true);
			}
		}
		
		private void AlbumPanelQueryGestureState(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			AlbumPanelTouchDown(sender, e);
		}
		
		/// <summary>
		/// Only a scrolling gesture ends with motion: spring back if the strip ended out of range,
		/// otherwise fling from the last recorded move.
		/// </summary>
		private void AlbumPanelTouchUp(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if( m_WorkMode != MainWindow.WORKMODE_WORK )
			{
				return;
			}
			
			Canvas tray = FindName("Tray") as Canvas;
			Point wallPoint = new Point(0, tray.ActualWidth);
			double refOffset = MainWindow.CalcThumbReflectOffset(wallPoint, m_AlbumPanel.Margin.Left, m_AlbumPanel.ActualWidth, 0);
			
			if( refOffset != 0 )
			{
				double refV = WorkImage.CalcInitialV(MainWindow.THUMBMOVEACCELERATION, Math.Abs(refOffset));
				if( refOffset < 0 )
				{
					refV = -refV;
				}
				double seconds0 = WorkImage.CalcDurationByS(MainWindow.THUMBMOVEACCELERATION, Math.Abs(refOffset));
				
				ThicknessAnimationUsingKeyFrames move = new ThicknessAnimationUsingKeyFrames();
				move.Duration = new Duration(System.TimeSpan.FromSeconds(seconds0));
				move.KeyFrames = new ThicknessKeyFrameCollection();
				KeyTime keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0));
				AThicknessKeyFrame thicknessframe = new AThicknessKeyFrame(m_AlbumPanel.Margin, keyTime);
				move.KeyFrames.Add(thicknessframe);
				
				Thickness newThick = m_AlbumPanel.Margin;
				newThick.Left += refOffset;
				keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(seconds0));
				thicknessframe = new AThicknessKeyFrame(newThick, keyTime);
				thicknessframe.Duration = seconds0;
				thicknessframe.V = refV;
				thicknessframe.A = MainWindow.THUMBMOVEACCELERATION;
				move.KeyFrames.Add(thicknessframe);
				
				Storyboard.SetTargetName(move, "AlbumPanel");
				Storyboard.SetTargetProperty(move, new PropertyPath(FrameworkElement.MarginProperty));
				m_AlbumScrollSB = new Storyboard();
				m_AlbumScrollSB.AccelerationRatio = 0.0;
				m_AlbumScrollSB.DecelerationRatio = 1.0;
				m_AlbumScrollSB.Children.Add(move);
				m_AlbumScrollSB.Begin(tray, HandoffBehavior.SnapshotAndReplace, true);
			}
			else if( TouchInput.MoveTimestamp2-TouchInput.MoveTimestamp1 > 0 )
			{
				Point point1 = TouchInput.MovePoint1;
				Point point2 = TouchInput.MovePoint2;
				if( Math.Abs(point2.X-point1.X) > MainWindow.THUMBSCROLLAMTMINLENGTH )
				{
					double dist = point2.X-point1.X;
					// Speed from the last two samples, scaled by 1000 then by 0.5 and capped at
					// 1600; e.g. 30 px over 20 gives 1500 then 750.
					double v = dist/(TouchInput.MoveTimestamp2-TouchInput.MoveTimestamp1)*1000;
					v *= MainWindow.THUMBMOVEVRATE;
					if( Math.Abs(v) > MainWindow.THUMBMOVEMAXV )
					{
						if( v < 0 )
						{
							v = -MainWindow.THUMBMOVEMAXV;
						}
						else
						{
							v = MainWindow.THUMBMOVEMAXV;
						}
					}
					double s = WorkImage.CalcDistance(MainWindow.THUMBMOVEACCELERATION, v);
					if( v < 0 )
					{
						s = -s;
					}
					// Inner limits 150 px out from each edge let the fling overshoot by up to 150
					// px, while realS is the same travel clamped to the tray edges.
					Point sidePoint = new Point(MainWindow.THUMBMAXREFDIST, tray.ActualWidth-MainWindow.THUMBMAXREFDIST);
					double realOffset = MainWindow.CalcThumbReflectOffset(sidePoint, m_AlbumPanel.Margin.Left, m_AlbumPanel.ActualWidth, s);
					double realS = MainWindow.CalcThumbReflectOffset(wallPoint, m_AlbumPanel.Margin.Left, m_AlbumPanel.ActualWidth, s);
					// Duration of the first segment: the time to cover realOffset starting at
					// speed v under the shared deceleration.
					double seconds0 = WorkImage.CalcTime(MainWindow.THUMBMOVEACCELERATION, v, realOffset);
					
					ThicknessAnimationUsingKeyFrames move = new ThicknessAnimationUsingKeyFrames();
					move.KeyFrames = new ThicknessKeyFrameCollection();
					KeyTime keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(0));
					AThicknessKeyFrame thicknessframe = new AThicknessKeyFrame(m_AlbumPanel.Margin, keyTime);
					move.KeyFrames.Add(thicknessframe);
					Thickness newThick = m_AlbumPanel.Margin;
					newThick.Left += realOffset;
					keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(seconds0));
					thicknessframe = new AThicknessKeyFrame(newThick, keyTime);
					thicknessframe.Duration = seconds0;
					thicknessframe.V = v;
					thicknessframe.A = MainWindow.THUMBMOVEACCELERATION;
					move.KeyFrames.Add(thicknessframe);
					
					double seconds1 = 0;
					// When the fling overshoots, a second keyframe carries the strip from the
					// overshoot back to the edge; e.g. margin 0, width 2000, tray 800, s 400 gives
					// realOffset 150 and realS 0, so the second segment moves -150.
					if( realOffset != realS )
					{
						newThick = m_AlbumPanel.Margin;
						newThick.Left += realS;
						realS -= realOffset;
						double secondS = Math.Abs(realS);
						double secondV = WorkImage.CalcInitialV(MainWindow.THUMBMOVEACCELERATION, secondS);
						if( realS < 0 )
						{
							secondV = -secondV;
						}
						seconds1 = WorkImage.CalcDurationByS(MainWindow.THUMBMOVEACCELERATION, secondS);
						keyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(System.TimeSpan.FromSeconds(seconds0+seconds1));
						thicknessframe = new AThicknessKeyFrame(newThick, keyTime);
						thicknessframe.Duration = seconds1;
						thicknessframe.V = secondV;
						thicknessframe.A = MainWindow.THUMBMOVEACCELERATION;
						move.KeyFrames.Add(thicknessframe);
					}
					// Total duration covers both segments, or only the first when there was no
					// overshoot.
					move.Duration = new Duration(System.TimeSpan.FromSeconds(seconds0+seconds1));
					
					Storyboard.SetTargetName(move, "AlbumPanel");
					Storyboard.SetTargetProperty(move, new PropertyPath(FrameworkElement.MarginProperty));
					m_AlbumScrollSB = new Storyboard();
					m_AlbumScrollSB.AccelerationRatio = 0.0;
					m_AlbumScrollSB.DecelerationRatio = 1.0;
					m_AlbumScrollSB.Children.Add(move);
					m_AlbumScrollSB.Begin(tray, HandoffBehavior.SnapshotAndReplace, true);
				}
			}
		}
	}
}
