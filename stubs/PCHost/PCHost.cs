// Stand-in for the PC program that starts PCPreview.exe and feeds it pictures over WM_COPYDATA;
// it is not part of the preview. Usage: PCHost PCPreview.exe picture [picture ...]
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PCHost
{
	internal class PCHost : NativeWindow
	{
		[DllImport("User32.dll", EntryPoint = "SendMessage")]
		extern static IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);
		
		private const int WM_COPYDATA = 0x004A;
		private const int PCPREVIEW_INIT_CMD = 1;
		private const int PCPREVIEW_FILE_CMD = 2;
		private const int PCPREVIEW_PATH_CHARS = 260;
		private const int POSTPCWNDMESSAGE = 32868;
		private const int NOTIFYEXITTOPC = 32869;
		
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		};
		
		public static int Main(string[] args)
		{
			if( args.Length < 2 )
			{
				Console.Error.WriteLine("usage: PCHost PCPreview.exe picture [picture ...]");
				return 2;
			}
			
			// The window is never shown; it only receives the notices the preview posts.
			PCHost host = new PCHost();
			host.CreateHandle(new CreateParams());
			
			Process preview = Process.Start(args[0]);
			preview.WaitForInputIdle();
			while( preview.MainWindowHandle == IntPtr.Zero && !preview.HasExited )
			{
				Thread.Sleep(100);
				preview.Refresh();
			}
			if( preview.HasExited )
			{
				Console.Error.WriteLine("the preview ended before it opened its window");
				return 1;
			}
			IntPtr previewWnd = preview.MainWindowHandle;
			
			// Init: Int32 cmdID, UInt32 fileCount, then Int32 width and height per picture.
			int count = args.Length - 1;
			byte[] init = new byte[8 + 8 * count];
			BitConverter.GetBytes(PCPREVIEW_INIT_CMD).CopyTo(init, 0);
			BitConverter.GetBytes((uint)count).CopyTo(init, 4);
			for(int index=0; index<count; index++)
			{
				using( Image picture = Image.FromFile(args[index + 1]) )
				{
					BitConverter.GetBytes(picture.Width).CopyTo(init, 8 + 8 * index);
					BitConverter.GetBytes(picture.Height).CopyTo(init, 12 + 8 * index);
				}
			}
			// The preview answers 1 only once its window has loaded, so the init is sent again
			// until then.
			while( host.Send(previewWnd, init) != 1 )
			{
				Thread.Sleep(100);
			}
			
			// File: UInt32 cmdID, UInt32 index, then the path as 260 UTF-16 chars ending in NUL.
			for(int index=0; index<count; index++)
			{
				byte[] file = new byte[8 + PCPREVIEW_PATH_CHARS * 2];
				BitConverter.GetBytes((uint)PCPREVIEW_FILE_CMD).CopyTo(file, 0);
				BitConverter.GetBytes((uint)index).CopyTo(file, 4);
				string path = Path.GetFullPath(args[index + 1]);
				int length = Math.Min(path.Length, PCPREVIEW_PATH_CHARS - 1);
				System.Text.Encoding.Unicode.GetBytes(path, 0, length, file, 8);
				host.Send(previewWnd, file);
			}
			
			Application.Run();
			return 0;
		}
		
		private int Send(IntPtr previewWnd, byte[] data)
		{
			COPYDATASTRUCT cds = new COPYDATASTRUCT();
			cds.cbData = data.Length;
			cds.lpData = Marshal.AllocHGlobal(data.Length);
			try
			{
				Marshal.Copy(data, 0, cds.lpData, data.Length);
				return SendMessage(previewWnd, WM_COPYDATA, this.Handle, ref cds).ToInt32();
			}
			finally
			{
				Marshal.FreeHGlobal(cds.lpData);
			}
		}
		
		protected override void WndProc(ref Message m)
		{
			if( m.Msg == POSTPCWNDMESSAGE )
			{
				Console.WriteLine("chosen index " + m.WParam.ToInt32());
			}
			else if( m.Msg == NOTIFYEXITTOPC )
			{
				Console.WriteLine("preview closed");
				Application.ExitThread();
			}
			base.WndProc(ref m);
		}
	}
}
