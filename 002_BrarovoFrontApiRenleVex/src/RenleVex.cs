/*
 * Runs as a front plugin that polls the TS host on a timer and shows ticket count, combined sum
 * and change in a small window beside the front window. When an order that was current while TS
 * had a selection gets closed, it asks TS to print tickets. The constructor starts a dedicated STA
 * thread with its own WPF Application, and every window and model update is marshalled to it with
 * Application.Current.Dispatcher.Invoke. Screen and order notifications update the current order
 * id and sums, the poll timer updates currentTSInfo, and both paths end in UpdateView. Dispose
 * undoes this in order: unsubscribe, close the window, then stop the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Brarovo.Front.Api.RenleVex.Data;
using Brarovo.Front.Api.RenleVex.View;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.RenleVex.Resources;

namespace Brarovo.Front.Api.RenleVex
{
	[PluginLicenseModuleId(21011801)]
	public class RenleVex: IFrontPlugin
	{
		/// <summary>
		/// Holds the notification subscriptions, the poll timer and windowHelper, so one Dispose
		/// stops all of them.
		/// </summary>
		private IDisposable unsubscribe;
		private WindowModel model;
		private InfoWindow window;
		/// <summary>
		/// Set only in Dispose; until then wnd_Closing cancels every close.
		/// </summary>
		private bool windowCanBeClosed;
		/// <summary>
		/// Null on screens without an order and after a print starts.
		/// </summary>
		private Guid? currentOrderId;
		private decimal? currentOrderSum;
		/// <summary>
		/// Payments minus ResultSum of the current order; negative while the order is underpaid.
		/// </summary>
		private decimal currentChangeSum;
		/// <summary>
		/// Orders that were current while TS reported a selection; locked because notification
		/// callbacks and UpdateView on the UI thread both touch it.
		/// </summary>
		private readonly HashSet<Guid> ordersWithTickets = new HashSet<Guid>();
		/// <summary>
		/// Last poll result that differed from the one before; null when GetInfo got an error reply
		/// or failed.
		/// </summary>
		private TicketResult currentTSInfo;
		private WindowHelper windowHelper;

		private WelleVikService service;

		public RenleVex()
		{
			// Must come first: creating the window below needs Application.Current, which exists
			// only after the UI thread has started.
			InitializeUiDispatcher(PluginContext.Operations.GetHostTerminalSettings().UICulture);
			// интервал опроса TS
			var updateInterval = TimeSpan.FromSeconds(Properties.Settings.Default.UpdateInSeconds);
			windowHelper = new WindowHelper();
			// The service sends FrontHwnd with every request, so windowHelper is created first.
			service = new WelleVikService(windowHelper.FrontHwnd, Properties.Settings.Default.TSHost);
			unsubscribe = new CompositeDisposable(
				PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged),
				PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged),
				Observable.Timer(updateInterval, updateInterval).Subscribe(_ => CheckInfo()),
				windowHelper);

			// Окно вывода информации о состоянии печати
			window = Application.Current.Dispatcher.Invoke(() =>
			{
				model = new WindowModel
				{
					ItemHeight = windowHelper.Height,
					ItemWidth = windowHelper.Width
				};
				// Sized for a grid two items wide and three high: an item of 300x60 gives height
				// 3*(60+14)=222 and width 2*300+14+30=644.
				var w = new InfoWindow
				{
					Top = windowHelper.Top,
					Left = windowHelper.Left,
					Height = 3 * (windowHelper.Height + WindowHelper.Margin * 2),
					Width = 2 * windowHelper.Width + 2 * WindowHelper.Margin + 30,
					DataContext = model
				};
				w.BtnTab.Click += btnTab_Click;
				w.Closing += wnd_Closing;
				// Shown before the handle is read, since WindowInteropHelper returns a zero Handle
				// until the native window exists.
				w.Show();
				// костыль, чтобы узнать hwnd окна
				windowHelper.InfoHwnd = new WindowInteropHelper(w).Handle;
				return w;
			});

			// Subscribed after the window exists because UpdateVisibility touches window.Frame.
			windowHelper.FocusChanged += UpdateVisibility;
		}

		public void Dispose()
		{
			windowHelper.FocusChanged -= UpdateVisibility;
			// Останавливаем периодические задачи службы (запросы состояния печати билетов WelleVik)
			unsubscribe?.Dispose();

			// Закрываем окно вывода информации
			windowCanBeClosed = true;
			// Runs on the UI thread that owns the window; windowCanBeClosed is already true, so
			// wnd_Closing lets the close through.
			Application.Current.Dispatcher.Invoke(() =>
			{
				window.BtnTab.Click -= btnTab_Click;
				window.Close();
			});

			// Ends the dispatcher loop and waits for the UI thread to finish.
			ShutdownUiDispatcher();
		}

		#region Tab

		private void wnd_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (windowCanBeClosed)
			{
				return;
			}

			// запрещаем закрытие информационного окна
			e.Cancel = true;
		}

		/// <summary>
		/// The bring-to-front request is sent asynchronously; a failure is only logged.
		/// </summary>
		private void btnTab_Click(object sender, RoutedEventArgs e)
		{
			if (service == null)
			{
				return;
			}

			PluginContext.Log.Info("Trying to activate TS window.");
			service.TabToWelleVikApp();
		}

		/// <summary>
		/// Called from WindowHelper's timer thread, so the change is invoked on the UI thread; the
		/// frame shows only while the front or info window is in the foreground.
		/// </summary>
		private void UpdateVisibility(object sender, bool e)
		{
			Application.Current.Dispatcher.Invoke(() => { window.Frame.Visibility = e ? Visibility.Visible : Visibility.Collapsed; });
		}

		#endregion

		#region Timer

		private void CheckInfo()
		{
			if (service == null)
			{
				return;
			}

			// Blocks on the HTTP request and yields null on any failure.
			var info = service.GetInfo();
			UpdateTSInfo(info);
		}

		/// <summary>
		/// Redraws only on change: null followed by null and equal results are skipped, while any
		/// switch to or from null redraws.
		/// </summary>
		private void UpdateTSInfo(TicketResult info)
		{
			if (currentTSInfo == null && info == null)
			{
				return;
			}

			if (currentTSInfo != null && currentTSInfo.Equals(info))
			{
				return;
			}

			currentTSInfo = info;

			Application.Current.Dispatcher.Invoke(UpdateView);
		}

		/// <summary>
		/// Example: order sum 500, tickets 300, paid 1000 gives currentChangeSum 500 and change
		/// 500-300=200, so change is shown; with nothing paid, change is -500-300=-800 and the
		/// total is shown instead.
		/// </summary>
		private void UpdateView()
		{
			// если есть TS инфо, запоминаем ID чека
			lock (ordersWithTickets)
			{
				// Marks the order so that closing it later triggers printing.
				if (currentTSInfo != null && currentOrderId.HasValue &&
				    !ordersWithTickets.Contains(currentOrderId.Value))
				{
					ordersWithTickets.Add(currentOrderId.Value);
				}
			}

			var tsSum = currentTSInfo == null ? 0 : currentTSInfo.GetSum();
			var ticketsCount = currentTSInfo == null ? 0 : currentTSInfo.GetTicketsCount();
			// A null order sum makes totalSum null, and null > 0 is false, so SumInfo becomes
			// empty.
			var totalSum = currentOrderSum + tsSum;
			model.TSSummary = ticketsCount > 0 
				? string.Format(WelleVikLocalResources.MovieInfoFormat, ticketsCount, tsSum)
				: string.Empty;
			model.SumInfo = totalSum > 0 
				? string.Format(WelleVikLocalResources.SumInfoFormat, totalSum)
				: string.Empty;
			// отображаем сдачу
			var change = currentChangeSum - tsSum;
			model.ShowChange = (tsSum > 0 || currentChangeSum > 0) && change >= 0;
			model.ShowTotal = !model.ShowChange;
			model.ChangeInfo = string.Format(WelleVikLocalResources.ChangeInfoFormat, change);

			// Rebuilt from scratch on each redraw; a null ticket list leaves it empty.
			model.Tickets.Clear();
			if (currentTSInfo?.Tickets == null)
			{
				return;
			}

			foreach (var ticket in currentTSInfo.Tickets.Select(t => t.GetInfo()))
			{
				model.Tickets.Add(ticket);
			}
		}

		#endregion

		#region TerminalEvents

		/// <summary>
		/// Sums are refreshed only for the current order, but every order is checked for closing,
		/// so a marked order still prints after it stops being current.
		/// </summary>
		private void OnOrderChanged(EntityChangedEventArgs<IOrder> e)
		{
			var order = e.Entity;
			if (order.Id == currentOrderId)
			{
				var orderChangeSum = order.Payments.Sum(p => p.Sum) - order.ResultSum;
				UpdateOrderSum(order.ResultSum, orderChangeSum);
			}

			// если заказ пробит, пытаемся распечатать (если билеты были загружены)
			lock (ordersWithTickets)
			{
				if (order.Status != OrderStatus.Closed || !ordersWithTickets.Contains(order.Id))
				{
					return;
				}

				// Removed under the lock, so a closed order triggers at most one print even if it
				// is reported closed again.
				ordersWithTickets.Remove(order.Id);
			}
			PluginContext.Log.InfoFormat("Order {0} ({1}) closed.", order.Number, order.Id);
			OrderClosed();
		}

		/// <summary>
		/// Clearing currentTSInfo makes the next non-null poll result count as new and redraw.
		/// </summary>
		private void OrderClosed()
		{
			currentOrderId = null;
			if (currentTSInfo == null || service == null)
			{
				return;
			}

			currentTSInfo = null;
			service.PrintTickets();
		}

		private void OnScreenChanged(IScreen screen)
		{
			var orderScreen = screen as IScreenWithOrder;
			// Screens without an order clear the order id and pass a null sum with zero change.
			if (orderScreen == null)
			{
				currentOrderId = null;
				UpdateOrderSum(null, 0);
				return;
			}

			currentOrderId = orderScreen.Order.Id;
			var changeSum = orderScreen.Order.Payments.Sum(p => p.Sum) - orderScreen.Order.ResultSum;
			UpdateOrderSum(orderScreen.Order.ResultSum, changeSum);
		}

		private void UpdateOrderSum(decimal? sum, decimal changeSum)
		{
			// Skips the redraw when neither value changed.
			if (sum == currentOrderSum && changeSum == currentChangeSum)
			{
				return;
			}

			currentOrderSum = sum;
			currentChangeSum = changeSum;

			Application.Current.Dispatcher.Invoke(UpdateView);
		}

		#endregion

		/// <summary>
		/// Runs a WPF Application on a new STA thread and blocks until its Startup fires, so
		/// Application.Current and its Dispatcher are ready on return; OnExplicitShutdown keeps the
		/// loop running with no window open.
		/// </summary>
		private static void InitializeUiDispatcher(CultureInfo uiCulture)
		{
			using (var uiThreadStartedSignal = new ManualResetEvent(false))
			{
				var uiThread = new Thread(() =>
				{
					var app = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};
					StartupEventHandler startupHandler = null;
					startupHandler = (s, e) =>
					{
						uiThreadStartedSignal.Set();
						app.Startup -= startupHandler;
					};
					app.Startup += startupHandler;
					app.Run();
				})
				{
					CurrentUICulture = uiCulture
				};
				uiThread.SetApartmentState(ApartmentState.STA);
				uiThread.Start();
				uiThreadStartedSignal.WaitOne();
			}
		}

		/// <summary>
		/// Does nothing when no Application exists; otherwise stops the dispatcher loop and joins
		/// its thread.
		/// </summary>
		private static void ShutdownUiDispatcher()
		{
			if (Application.Current == null)
			{
				return;
			}

			Application.Current.Dispatcher.InvokeShutdown();
			Application.Current.Dispatcher.Thread.Join();
		}
	}
}
