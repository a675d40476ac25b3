/*
 * Finds the front process window and derives the info window's position and size from its
 * rectangle. A one-second timer then checks the foreground window and raises FocusChanged when
 * focus moves between the front or info window and anything else.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.RenleVex
{
	public class WindowHelper : IDisposable
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		private readonly double top;
		private readonly double left;
		private readonly double height;
		private readonly double width;

		private readonly IDisposable disposable;
		public readonly IntPtr FrontHwnd;
		/// <summary>
		/// Set by RenleVex after the info window is shown; until then only FrontHwnd counts as in
		/// focus.
		/// </summary>
		public IntPtr InfoHwnd;

		private const double MinHeight = 50.0;
		private const double MinWidth = 150.0;
		public const int Margin = 7;

		private const string AppProcessName = "braratroFront.Net";

		public WindowHelper()
		{
			// SingleOrDefault throws when more than one such process runs; when none runs, the
			// check below throws ApplicationException.
			Process frontProcess = Process.GetProcessesByName(AppProcessName).SingleOrDefault();
			if (frontProcess == null)
			{
				throw new ApplicationException($"No {AppProcessName} process");
			}

			FrontHwnd = frontProcess.MainWindowHandle;

			RECT rct;
			GetWindowRect(FrontHwnd, out rct);

			// рассчитываем размеры информационного окна
			this.top = rct.Top + 28;    // высота титла
			this.left = rct.Left;
			height = Math.Max((rct.Bottom - rct.Top) / 9.0 - 28.0, MinHeight);
			width = Math.Max((rct.Right - rct.Left) / 2.0 - 14.0, MinWidth);

			this.disposable = Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1))
				.Subscribe(_ => CheckWindow());
		}

		/// <summary>
		/// Starts true, so the first tick raises FocusChanged only if focus is already elsewhere.
		/// </summary>
		private bool isInFocus = true;

		private void CheckWindow()
		{
			IntPtr fgHwnd = GetForegroundWindow();
			var selfInFocus = FrontHwnd == fgHwnd || InfoHwnd == fgHwnd;
			if (isInFocus == selfInFocus)
			{
				return;
			}

			isInFocus = selfInFocus;
			OnChanged(isInFocus);
		}

		public event EventHandler<bool> FocusChanged;
		private void OnChanged(bool e)
		{
			FocusChanged?.Invoke(this, e);
		}

		public double Top => top;
		public double Left => left;
		public double Height => height;
		public double Width => width;

		public void Dispose()
		{
			disposable?.Dispose();
		}
	}
}
