/*
 * Charges point-of-sale orders to a room booking through a remote XML service, and keeps a local
 * database of shifts, paid orders and storno records that the printed reports read. Construction
 * tests the service with a room-list request, opens the database, and registers host notifications
 * and buttons. A payment passes through three steps. CollectData picks a room, from a
 * just-stornoed order, a pending refund row or the cashier's search, and stores it in the payment
 * context; OnPaymentAdded confirms that room and sets the payment to the full order total; Pay
 * posts one line per product, component and modifier and saves the order in the open shift.
 * ReturnPayment posts the same lines negated and records a Refund copy of the stored sale. Session
 * opening prunes old rows and makes sure a shift is open; session closing prints a summary and
 * closes that shift.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.CaterBookSQL;
using Brarovo.Front.CaterBookPlugin.Properties;
using Brarovo.Front.Api.Cheques;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the host call this object across an application domain
    /// boundary through a proxy. The InitializeLifetimeService override returns null, which gives
    /// that remote reference an unlimited lease.
    /// </summary>
    internal sealed class CaterBookExternalPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Уровень дебага плагина. Выводит в лог функции плагина в соответствии со своим уровнем.
        /// </summary>
        public static int DebugLevel = 0;

        /// <summary>
        /// Максимальное количество дней хранения смен и возвратов в базе данных.
        /// </summary>
        public static int MaxStoredDaysToDB = 3;

        /// <summary>
        /// Data context assigned by CreateDB. All shift, order, product, discount and refund rows
        /// go through it, and inserts, deletes and edits reach the file only when SubmitChanges is
        /// called. Dispose releases it.
        /// </summary>
        private CaterBookDBContext cbpContext;

        /// <summary>
        /// File name inside the plugin data directory; CreateDB joins it with the storage path. A
        /// different name makes the plugin create and use a new, empty database on the next start.
        /// </summary>
        private readonly String dbName = "caterBookDB_013.sdf";

        /// <summary>
        /// Holds every notification subscription and button registration made in the constructor,
        /// so that Dispose can remove all of them with one call.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        public static String Url;

        public static Int32 Timeout;

        /// <summary>
        /// PIN supplied by the creator. OnPaymentAdded authenticates with it to get the credentials
        /// that DeletePaymentItem and ChangePaymentItemSum require.
        /// </summary>
        private readonly String credentialPin;

        /// <summary>
        /// Label selector shared by the chooser popups of the main, order-detail and settings
        /// menus; it shows each CaterBookMenu entry by its Name.
        /// </summary>
        private readonly Func<CaterBookMenu, String> menuSelect = item => item.Name;

        /// <summary>
        /// Receives the stored order row found in ShowOkPopupOnPastOrderScreen after a past-order
        /// receipt has been printed.
        /// </summary>
        private Orders orderPast;

        /// <summary>
        /// Order last stornoed that carried a payment of this system, set by OrderStorning.
        /// CollectData reads the room record from its payment and then clears it. Menu item 3 of
        /// the main menu also clears it.
        /// </summary>
        private IOrder oldOrder;

        /// <summary>
        /// The service test and CreateDB run before any subscription is made, so the handlers
        /// registered below can rely on cbpContext existing. A failed service test only adds an
        /// error message and the plugin still loads. A database failure throws
        /// CannotCreateEntityException out of the constructor.
        /// </summary>
        public CaterBookExternalPaymentProcessor(string credentialPin)
        {
            this.credentialPin = credentialPin;

            // The boolean result is ignored here. On failure the cashier sees an error message and
            // can retry later with the restore-connection button.
            CreateConnectionFactory();
            // Assigns cbpContext; every handler below that touches the database depends on this.
            CreateDB();

            subscriptions = new CompositeDisposable();

            // Closing prints the shift summary and stamps the stored shift closed. Opening prunes
            // old rows and makes sure an open shift exists. The view manager argument of both
            // notifications is not passed on.
            subscriptions.Add(PluginContext.Notifications.SubscribeOnCafeSessionClosing((printer, viewManager) => CafeSessionClosing(printer)));
            subscriptions.Add(PluginContext.Notifications.SubscribeOnCafeSessionOpening((printer, viewManager) => CafeSessionOpening(printer)));
            // Storno records a pending refund row and keeps the order in memory, so the next
            // payment can take over its room.
            subscriptions.Add(PluginContext.Notifications.SubscribeOnOrderStorning(OrderStorning));
            
            // The cash cheque handler adds a room and guest line before the cheque; the bill
            // cheque handler returns an empty BillCheque.
            subscriptions.Add(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashChequePrinting));
            subscriptions.Add(PluginContext.Notifications.SubscribeOnBillChequePrinting(BillChequePrinting));


            // Both buttons are labelled with the payment system key as prefix. The first opens the
            // report and settings menu; the second reruns the service test.
            subscriptions.Add(PluginContext.Integration.AddButton($"{PaymentSystemKey} : {Language.ButtonReport}", ShowCaterBookMenu));
            subscriptions.Add(PluginContext.Integration.AddButton($"{PaymentSystemKey} : {Language.ButtonRestoreConnection}", RestoreConnection));

            // The closed-order and past-order views each get a button that prints the receipt
            // stored locally for that order.
            subscriptions.Add(PluginContext.Integration.AddButtonOnClosedOrderView($"{PaymentSystemKey} : {Language.ButtonOnPrintOrder}", ShowOkPopupOnClosedOrderScreen));
            subscriptions.Add(PluginContext.Integration.AddButtonOnPastOrderView($"{PaymentSystemKey} : {Language.ButtonOnPrintOrder}", ShowOkPopupOnPastOrderScreen));

        }

        public string PaymentSystemKey => "CaterBook";

        /// <summary>
        /// Key and name are the same text. The name is compared with payment type names in
        /// OnPaymentAdded and OrderStorning, so the host payment type must be named exactly
        /// CaterBook for its payments to be recognised.
        /// </summary>
        public string PaymentSystemName => "CaterBook";

        /// <summary>
        /// Always returns false, so this system is not offered for silent payment; PaySilently
        /// throws NotSupportedException if it is called anyway.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Reruns the sendrooms test and shows a notification on success. A failure has already
        /// been reported inside CreateConnectionFactory. The database is not reopened.
        /// </summary>
        private void RestoreConnection(IViewManager arg1, IReceiptPrinter arg2)
        {
            PluginContext.Log.Info(Language.SendMsgRestoreConnectionOperation);
            if (CreateConnectionFactory()) PluginContext.Operations.AddNotificationMessage(Language.SendMsgConnectionRestored, PaymentSystemName);
        }

        /// <summary>
        /// Both emergency cancellations reuse ReturnPayment, which checks the room, posts negated
        /// lines and records a refund row. Null is passed for the view manager; ReturnPayment does
        /// not read it.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Takes the same path as the interactive variant. ReturnPayment opens no popups, so it
        /// also runs without a view manager.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Функция отправки запроса к провайдеру и получения списка комнат.
        /// </summary>
        private CloudHookEPOSAPIResponse.root ExternalRequestSendRooms()
        {
            // An empty code element carries no room id, so the request asks for the full room
            // list. The credentials are read from the isolated settings on each call, so edits
            // made in the settings menu apply to the next request.
            CloudHookEPOSAPIRequest.root oRequest = new CloudHookEPOSAPIRequest.root
            {
                provider = PluginHelpers.IsolatedSettings.Provider,
                propertyID = PluginHelpers.IsolatedSettings.PropertyID,
                pass = PluginHelpers.IsolatedSettings.Pass,
                type = "sendrooms",
                code = new CloudHookEPOSAPIRequest.rootCode(),
            };

            CloudHookEPOSAPIResponse.root oResponse = oRequest.ObjectToXml().RequestXml();
            // Fails on a null response, on any error entry, or on an empty item list, so callers
            // always receive at least one room. With a null response the message holds only its
            // first line, because the null-conditional falls back to an empty sequence.
            if (oResponse == null || oResponse != null && oResponse.error.Any() || oResponse != null && !oResponse.item.Any())
            {
                throw new PaymentActionFailedException("Ошибка приёма данных\n" + string.Join("\n", (IEnumerable<string>)oResponse?.error ?? Enumerable.Empty<string>()));
            }
            else return oResponse;
        }

        /// <summary>
        /// Функция отправки запроса к провайдеру и получении ссылок на комнату.
        /// </summary>
        private CloudHookEPOSAPIResponse.rootItem ExternalRequestSendRoomsByRoomID(string RoomID)
        {
            // Same request as the full list, but with roomid set, so the answer is expected to
            // hold that one room.
            CloudHookEPOSAPIRequest.root oRequest = new CloudHookEPOSAPIRequest.root
            {
                provider = PluginHelpers.IsolatedSettings.Provider,
                propertyID = PluginHelpers.IsolatedSettings.PropertyID,
                pass = PluginHelpers.IsolatedSettings.Pass,
                type = "sendrooms",
                code = new CloudHookEPOSAPIRequest.rootCode
                {
                    roomid = RoomID,
                },
            };

            CloudHookEPOSAPIResponse.root oResponse = oRequest.ObjectToXml().RequestXml();
            // An error entry or a null first item throws PaymentActionFailedException with the
            // error lines joined. Otherwise item 0 is the room record handed back to CollectData.
            if (oResponse.error.Count > 0 || oResponse.item[0] == null)
            {
                throw new PaymentActionFailedException("Ошибка приёма данных\n" + string.Join("\n", oResponse.error));
            }
            else return oResponse.item[0];
        }

        /// <summary>
        /// Собирает данные о заказе необходимые для расчёта посредством запроса в привязанный аккаунт.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Room sources are tried in order: the stornoed order held in memory, then a pending
            // refund row in the database, then whatever the payment context already holds. The
            // result seeds the context before the selector opens.
            IOrder orderData = GetOrderSafe(orderId);
            PluginContext.Log.Info("CollectData:: Get order.");

            // Проверим нет ли в заказе предоплат.
            if (orderData.Payments.Where(pre => pre.IsPrepay.Equals(true)).Any())
            {
                // Prepaid orders are refused. The error is shown, logged and thrown, so the host
                // stops adding this payment.
                viewManager.ShowErrorPopup(PaymentSystemName + " " + Language.SendMsgLogCantWorkWithPrepayment);
                PluginContext.Log.Warn(Language.SendMsgLogCantWorkWithPrepayment);
                throw new PaymentActionFailedException(Language.SendMsgLogCantWorkWithPrepayment);
            }

            CloudHookEPOSAPIResponse.rootItem roomDetail = null;

            // Нахождение старого заказа при возвратах.
            RefundOrders oldOrderDB = cbpContext.RefundOrders.OrderByDescending(order => order.CreatedDate).FirstOrDefault(emptyNewOrder => emptyNewOrder.NewOrderId.Equals(null));

            // oldOrder is checked first because its payment already holds the room record that was
            // serialized at payment time, so no service call is needed. It serves the next payment
            // only, so later orders are not offered the stornoed order's room.
            if (this.oldOrder != null)
            {
                PluginContext.Log.Info("CollectData:: Found old order.");
                // Takes the first payment whose AdditionalData is the external type and
                // deserializes its CustomData XML back into a room item. This is the same record
                // CashChequePrinting reads.
                roomDetail = (this.oldOrder.Payments.FirstOrDefault(i => i.AdditionalData is ExternalPaymentItemAdditionalData)?.AdditionalData as ExternalPaymentItemAdditionalData).CustomData.XmlToObject<CloudHookEPOSAPIResponse.rootItem>();
                this.oldOrder = null;
                PluginContext.Log.Info("CollectData:: Fulfill roomDetail.");
            }
            else if (oldOrderDB != null)
            {
                // A pending refund row, meaning NewOrderId is still null and it is the newest by
                // CreatedDate, points to the stornoed order. The stored RoomID is queried from the
                // service again, so the room data is current.
                PluginContext.Log.Info("CollectData:: Found old order in DB.");
                // OldOrderId and OrderId both hold the order Guid as text, so string equality
                // finds the stored sale.
                Orders orderDB = cbpContext.Orders.FirstOrDefault(oId => oId.OrderId.Equals(oldOrderDB.OldOrderId));
                if (orderDB != null)
                {
                    roomDetail = ExternalRequestSendRoomsByRoomID(orderDB.RoomID);
                    PluginContext.Log.Info("CollectData:: Fulfill roomDetail from  DB.");
                }
                else
                {
                    // The stornoed order has no stored row, so the room already kept in the
                    // payment context is used.
                    roomDetail = context.GetCustomData<CloudHookEPOSAPIResponse.rootItem>();
                    PluginContext.Log.Info("CollectData:: Fulfill roomDetail from CustomData.");
                }
            }
            else
            {
                roomDetail = context.GetCustomData<CloudHookEPOSAPIResponse.rootItem>();
                PluginContext.Log.Info("CollectData:: Fulfill roomDetail from CustomData.");
            }

            // Only a found room is written back. A null leaves the context unchanged, and the
            // selector still runs either way.
            if (roomDetail != null)
            {
                context.SetCustomData(roomDetail);
                PluginContext.Log.Info("CollectData:: Set CustomData from roomDetail.");
            }

            PluginContext.Log.Info("CollectData:: Start RoomSelector.");
            // The selector opens even when a room is prefilled, so the cashier confirms or changes
            // it. Its result reaches the context through SetCustomData.
            ShowRoomSelector(ref roomDetail, ref viewManager, ref context);
            PluginContext.Log.Info("CollectData:: Finish RoomSelector.");
        }

        /// <summary>
        /// Checks the service by sending one full sendrooms request and discarding the answer. Any
        /// exception becomes an error notification and a false result; a success is only logged.
        /// </summary>
        private bool CreateConnectionFactory()
        {
            PluginContext.Log.Info("Create connection with Cloudhook server...");

            PluginContext.Log.Info("Create test with Cloudhook server...");
            try
            {
                CloudHookEPOSAPIResponse.root oReport = ExternalRequestSendRooms();
            }
            catch (Exception)
            {
                PluginContext.Operations.AddErrorMessage(Language.SendMsgServerNotAnswer, PaymentSystemName);
                return false;
            }

            PluginContext.Log.Info("Connecion completed.");
            return true;
        }

        /// <summary>
        /// Removes the subscriptions and buttons first, then disposes the data context; both calls
        /// are null-conditional.
        /// </summary>
        public void Dispose()
        {
            subscriptions?.Dispose();
            this.cbpContext?.Dispose();
        }

        private IOrder GetOrderSafe(Guid? orderId)
        {
            // A null id returns null without asking the host. Otherwise the order is looked up
            // with TryGetOrderById, and callers that need the order check the result for null.
            PluginContext.Log.InfoFormat("GetOrderSafe", Array.Empty<object>());
            if (orderId == null) return null;
            return PluginContext.Operations.TryGetOrderById(orderId.Value);
        }

        public override Object InitializeLifetimeService()
        {
            //Указывает .NET Remoting на жизнь бесконечно
            return null;
        }

        /// <summary>
        /// Отображение выбора способа поиска комнаты/бронирования.<br/>
        /// errorMessage - отображает сообщение об ошибке при возврате назад в меню.<br/>
        /// roomDetail - передача ссылки на структуру с данными о Комнате<br/>
        /// viewManager - передача ссылки на менеджер окон системы<br/>
        /// context - контекст платежа с хранилищем.<br/>
        /// </summary>
        private void ShowRoomSelector(ref CloudHookEPOSAPIResponse.rootItem roomDetail, ref IViewManager viewManager, ref IPaymentDataContext context, string errorMessage = null)
        {
            // Re-prompting after a miss is done by recursion, passing the message to show above
            // the choices. The ref room parameter lets a nested call's choice reach the caller.
            string errMessage = errorMessage ?? string.Empty;

            // отображает доступные методы для перепроверки
            var actionToExecute = viewManager.ShowChooserPopup(Language.WindowSelectTypeTitle + ":\n" + errMessage, ShowRoomSelectorList.GetList, item => item.Name);
            // Cancelling the type chooser returns at once and leaves roomDetail and the context as
            // they were, so a room prefilled by CollectData stays in place.
            if (actionToExecute == null) return;

            string searchRoomId = string.Empty;
            // The full room list is fetched before the switch, whichever choice was made, and the
            // searches filter it in memory. A service failure throws PaymentActionFailedException
            // out of the selector.
            var response = ExternalRequestSendRooms();

            switch (actionToExecute.Id)
            {
                case 1: // Search by RoomId
                    // The keyboard is limited to 20 characters. An empty entry re-prompts with the
                    // not-found message.
                    searchRoomId = viewManager.ShowKeyboard(Language.WindowSearchByRoomTitle ?? "", "", false, 20);
                    if (!String.IsNullOrEmpty(searchRoomId))
                    {
                        if (DebugLevel > 1) PluginContext.Log.Info("Creating search by full list with contain " + searchRoomId + " ...");
                        // Case-insensitive substring match on RoomID, sorted by RoomID. For
                        // example, the entry 1 matches rooms 1, 10 and 21.
                        var resultSearch = response.item.OrderBy(ord => ord.RoomID).Where(cnts => cnts.RoomID.ToUpper().Contains(searchRoomId.ToUpper())).ToList();

                        var metodCount = resultSearch.Count();
                        if (metodCount == 0)
                        {
                            ShowRoomSelector(ref roomDetail, ref viewManager, ref context, Language.WindowsSelectRoomNotFound ?? "");
                        }
                        else
                        {
                            // Room search shows a chooser even for a single match, whereas name
                            // search takes a single match without asking.
                            roomDetail = viewManager.ShowChooserPopup<CloudHookEPOSAPIResponse.rootItem>(Language.WindowSelectRoomTitle, resultSearch, item => item.RoomID);
                        }
                        
                    }
                    else
                    {
                        ShowRoomSelector(ref roomDetail, ref viewManager, ref context, Language.WindowsSelectRoomNotFound ?? "");
                        // Returns right after the nested call, which has already handled its own
                        // result, so the null check below is skipped here.
                        return;
                    }
                    break;

                case 2: // Search full request from cloudhook
                    // Shows the whole list sorted by RoomID. If the chooser yields null, the check
                    // below reopens the selector.
                    roomDetail = viewManager.ShowChooserPopup(Language.WindowSelectRoomTitle, response.item.OrderBy(ord => ord.RoomID).ToList(), item => item.RoomID);
                    break;

                case 3: // Search by name
                    var searchByName = viewManager.ShowKeyboard(Language.WindowSearchByNameTitle ?? "", "", false, 20);

                    if (!String.IsNullOrEmpty(searchByName))
                    {
                        // Same case-insensitive substring match, applied to GuestName instead of
                        // RoomID.
                        var resultSearch = response.item.OrderBy(ord => ord.RoomID).Where(cnts => cnts.GuestName.ToUpper().Contains(searchByName.ToUpper())).ToList();

                        var metodCount = resultSearch.Count();
                        // Zero matches re-prompt, exactly one match is taken without asking, and
                        // more than one opens a chooser.
                        switch (metodCount)
                        {
                            case 0:
                                ShowRoomSelector(ref roomDetail, ref viewManager, ref context, Language.WindowsSelectRoomNotFound ?? "");
                                break;
                            case 1:
                                roomDetail = resultSearch[0];
                                break;
                            default:
                                roomDetail = viewManager.ShowChooserPopup(Language.WindowSelectRoomTitle, resultSearch, item => item.RoomID);
                                break;
                        }
                    }
                    // An empty name entry falls through with roomDetail unchanged. If it is still
                    // null, the check below re-prompts.
                    break;
            }

            // The context is the only hand-off of the chosen room to OnPaymentAdded and Pay, which
            // read it back with GetCustomData. A null room reopens the selector with the not-found
            // message, so the method leaves with a room set or after the cashier cancels a type
            // chooser. After a nested cancel, the outer call reaches this check, and if the room
            // is still null the selector opens again.
            if (roomDetail != null)
            {
                context.SetCustomData(roomDetail);
            }
            else ShowRoomSelector(ref roomDetail, ref viewManager, ref context, Language.WindowsSelectRoomNotFound ?? "");
        }

        /// <summary>
        /// Функция вывода логов в соответствии с унифицированной вёрсткой
        /// </summary>
        public void WriteLog(Object data, int debugLevel = 3, [CallerMemberName] string ClassName = "", [CallerLineNumber] long LineNumber = 0, [CallerFilePath] string filename = "")
        {
            // Writes only when the static DebugLevel is strictly above the given level. The
            // default level 3 needs DebugLevel 4 or more, and the level-0 error calls need 1 or
            // more. With DebugLevel left at 0, nothing is written.
            if (DebugLevel > debugLevel)
            {
                var serializer = new JavaScriptSerializer();
                // An exception cannot be serialized (circular references): it is written as text.
                var serializedResult = data is Exception ? data.ToString() : serializer.Serialize(data);

                // The caller-info attributes fill member name, file path and line number, so
                // callers do not pass them. The first of these holds the calling member's name,
                // and only the file name without its folder is printed.
                PluginContext.Log.Info(string.Format("{0} (file:{1} , line {2}) ::\n{3}", new object[]
                {
                    ClassName, Path.GetFileName(filename), LineNumber, serializedResult
                }));
            }
        }

        /// <summary>
        /// Открытие меню плагина из вкладки Отчётов
        /// </summary>
        private void ShowCaterBookMenu(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            // Button entry point; the host passes two arguments, and this forwards an empty
            // message to the overload below.
            ShowCaterBookMenu(viewManager, receiptPrinter, "");
        }

        /// <summary>
        /// Открытие меню плагина из вкладки Отчётов с сообщением об ошибке.
        /// </summary>
        private void ShowCaterBookMenu(IViewManager viewManager, IReceiptPrinter receiptPrinter, string errorMessage = null)
        {
            string errMessage = errorMessage ?? string.Empty;

            // Ids 1 to 4 come from CaterBookMenu.getGeneralMenu; the cases of the switch below
            // must keep matching them.
            var actionToExecute = viewManager.ShowChooserPopup(PaymentSystemName + ":\n" + errMessage, CaterBookMenu.getGeneralMenu, menuSelect);

            if (actionToExecute == null) return;
            switch (actionToExecute.Id)
            {
                case 1: // Текущая смена
                    // GetOpenShiftDB creates an open shift if none exists, so the current-shift
                    // reports always have a shift, possibly one without orders.
                    ShowCaterBookMenuOrdersDetailMenu(viewManager, receiptPrinter, GetOpenShiftDB(), errMessage);
                    break;
                case 2: // Выбор смены...при выборе открывается тоже подменю..

                    // Проверка ввода данных. Нужно преобразовать в число, она и проверится.

                    string enteredDate = String.Empty;
                    DateTime shiftDate = default(DateTime);
                    bool Continue = true;

                    // Loops until the entry parses as a ddMMyy date. Cancel leaves by reopening
                    // the main menu and returning.
                    while (Continue)
                    {
                        // The prompt shows today in ddMMyy form as the pattern. The dialog is
                        // numeric, so a leading zero is lost: 050324 arrives as 50324.
                        var searchDate = viewManager.ShowInputDialog(string.Format(Language.EnterDateAsLike, DateTime.Now.ToString("ddMMyy")), InputDialogTypes.Number);
                        if (searchDate == null)
                        {
                            ShowCaterBookMenu(viewManager, receiptPrinter, Language.ShiftsNotFound);
                            return;
                        }

                        if (searchDate is NumberInputDialogResult nidr)
                        {
                            enteredDate = nidr.Number.ToString();
                            // Only five or six digits are tried; other lengths loop again without
                            // any message.
                            if (enteredDate.Length >= 5 && enteredDate.Length <= 6)
                            {
                                // Five digits get the lost zero back: 50324 becomes 050324, read
                                // as day 05, month 03, year 24. ParseExact uses the invariant
                                // culture, and an impossible day or month throws into the empty
                                // catch, which leaves Continue true so the prompt repeats.
                                try
                                {
                                    if (enteredDate.Length == 5)
                                    {
                                        enteredDate = "0" + enteredDate;
                                    }
                                    shiftDate = DateTime.ParseExact(enteredDate, "ddMMyy", CultureInfo.InvariantCulture);
                                    Continue = false;
                                }
                                catch (Exception) { }
                            }
                        }
                    }

                    // Offers only closed shifts opened on that calendar day; the open shift is
                    // reached through menu item 1 instead. Opened.Value relies on every stored
                    // shift having an opening time, which GetOpenShiftDB sets when it creates one.
                    var resultExtractByDate = cbpContext.Shifts.Where(dat => dat.Opened.Value.Date.Equals(shiftDate.Date) && dat.Closed != null).ToList();
                    PluginContext.Log.Info($"At date {shiftDate} found {resultExtractByDate.Count()} closed shift(s)");

                    // получаем смену по номеру.
                    Shifts resultShift = null;

                    // With no shifts, a notification shows and the main menu reopens. Otherwise a
                    // chooser lists the shift ids with the first one preselected, even when only
                    // one is found.
                    switch (resultExtractByDate.Count())
                    {
                        case 0:
                            PluginContext.Operations.AddNotificationMessage(String.Format(Language.SummaryReportNotificationShiftsNotFound, shiftDate.ToString("dd-MMM-yyyy")), this.PaymentSystemKey, TimeSpan.FromSeconds(15));
                            ShowCaterBookMenu(viewManager, receiptPrinter);
                            return;
                        default:
                            Func<Shifts, String> shiftSelect = sh => sh.Id.ToString();
                            resultShift = viewManager.ShowChooserPopup(String.Format(Language.SummaryReportShowPopUpShiftsSelection, shiftDate.ToString("dd-MMM-yyyy")), resultExtractByDate, shiftSelect, resultExtractByDate[0]);
                            break;
                    }

                    // Cancelling the shift chooser goes back to the main menu.
                    if (resultShift == null)
                    {
                        ShowCaterBookMenu(viewManager, receiptPrinter);
                        return;
                    }

                    ShowCaterBookMenuOrdersDetailMenu(viewManager, receiptPrinter, resultShift, errMessage);
                    break;
                case 3: // Удаление незакрытых возвратов.
                        // Обнулим при каждом запуске. Для определения order в функции оплаты
                    oldOrder = null;

                    // Pending refund rows are those whose NewOrderId is still null. All of them
                    // are deleted, not only the newest, so CollectData no longer finds a stornoed
                    // order to reuse.
                    var resultNonClosingRefund = cbpContext.RefundOrders.OrderByDescending(crd => crd.CreatedDate).Where(ord => ord.NewOrderId.Equals(null));
                    if (resultNonClosingRefund.Any())
                    {
                        PluginContext.Log.Info(Language.NotificationFoundAndRemoveNonClosingRefund + $" {resultNonClosingRefund.Count()}");
                        foreach (RefundOrders ord in resultNonClosingRefund)
                        {
                            cbpContext.RefundOrders.DeleteOnSubmit(ord);
                        }
                        PluginContext.Operations.AddNotificationMessage(Language.NotificationFoundAndRemoveNonClosingRefund, PaymentSystemName, new TimeSpan(1500));
                        // The deletes are only queued by DeleteOnSubmit; this SubmitChanges writes
                        // them all.
                        cbpContext.SubmitChanges();
                    }
                    break;
                case 4:
                    // The settings menu runs its own loop, and when it ends control returns to the
                    // host, not to this menu.
                    ShowCaterBookSettingsMenu(viewManager, receiptPrinter);
                    break;
            }
        }

        /// <summary>
        /// Second-level menu for one shift: a summary, all orders, or one room and booking found by
        /// search or picked from the full list. Every cancel or empty result sends the cashier back
        /// to the main menu.
        /// </summary>
        private void ShowCaterBookMenuOrdersDetailMenu(IViewManager viewManager, IReceiptPrinter receiptPrinter, Shifts shift, string notifySelectType)
        {
            RoomBooking resultRoomBookingFromViewMenu = null;
            List<RoomBooking> roomBooking = null;
            // The title says current shift for a shift without a Closed time; otherwise it shows
            // the closed-shift label with the shift id and opening day. notifySelectType is the
            // message passed down from the main menu.
            var actionToExecute = viewManager.ShowChooserPopup(string.Format(Language.WindowMenuDetailReportTitle) + " " + (!shift.Closed.HasValue ? Language.GeneralMenuPrintCurrentShift : $"{Language.GeneralMenuPrintClosedShifts} #{shift.Id} ({shift.Opened.GetValueOrDefault():dd-MMM-yyyy}) ") + ":\n" + notifySelectType, CaterBookMenu.getOrdersDetailMenu, menuSelect);

            if (actionToExecute == null)
            {
                ShowCaterBookMenu(viewManager, receiptPrinter);
                return;
            }

            String notifyEnough = "";

            switch (actionToExecute.Id)
            {
                case 1: // Кратко об этих заказах
                    // Prints and returns straight to the host with a notification; the menu is not
                    // reopened.
                    CaterBookSummaryReport(receiptPrinter, shift);
                    PluginContext.Operations.AddNotificationMessage(Language.PrintOrdersPrinting + " (" + Language.GeneralMenuSummaryReport + ")", this.PaymentSystemKey, TimeSpan.FromSeconds(15));
                    return;
                case 2: // Все заказы
                    CaterBookDetailedReportToOrders(receiptPrinter, shift, false);
                    PluginContext.Operations.AddNotificationMessage(Language.PrintOrdersPrinting + " (" + Language.OrdersDetailMenuAllOrders + ")", this.PaymentSystemKey, TimeSpan.FromSeconds(15));
                    return;
                case 3:
                    #region поиск комнат
                    // Показать список при выборе для дополнительной проверки.
                    string searchRoomId = viewManager.ShowKeyboard(Language.WindowSearchByRoomTitle ?? "", "", false, 20);
                    if (string.IsNullOrEmpty(searchRoomId))
                    {
                        ShowCaterBookMenu(viewManager, receiptPrinter, Language.WindowsSelectRoomNotFound ?? "");
                        return;
                    }
                    else
                    {
                        if (DebugLevel > 1) PluginContext.Log.Info("Creating search by full list with contain " + searchRoomId + " in DB ...");
                    }
                    #endregion

                    // Groups the shift's stored orders by booking and room and keeps the groups
                    // whose RoomID contains the entry. This match is case-sensitive, unlike the
                    // payment search. Each pair yields one RoomBooking, so a room booked twice
                    // appears twice, once per booking.
                    roomBooking = (from order in shift.Orders group order by new { order.BookingId, order.RoomID } into ord where ord.Key.RoomID.Contains(searchRoomId)
                                   select new { ord.Key.RoomID, ord.Key.BookingId}).OrderBy(ord => ord.RoomID).Select(ord => new RoomBooking { Room = ord.RoomID, Booking = ord.BookingId }).ToList();

                    if (roomBooking.Count() < 1)
                    {
                        ShowCaterBookMenu(viewManager, receiptPrinter, Language.WindowsSelectRoomNotFound ?? "");
                        return;
                    } else
                    {
                        // Label added to the printing notification to tell how the room was
                        // picked.
                        notifyEnough = Language.SelectTypeByRoom;
                    }
                    
                    break;
                case 4:
                     // Every distinct booking and room pair of the shift, sorted by room.
                     roomBooking = shift.Orders.GroupBy(order => new {order.BookingId, order.RoomID }).OrderBy(ord => ord.Key.RoomID).
                                    Select(ord => new RoomBooking { Room = ord.Key.RoomID, Booking = ord.Key.BookingId }).ToList();
                    notifyEnough = Language.SelectTypeByList;
                    break;
                default:
                    ShowCaterBookMenu(viewManager, receiptPrinter);
                    return;
            }

            // Both room paths end here. Each entry shows the room, with its booking id on the next
            // line in brackets.
            resultRoomBookingFromViewMenu = viewManager.ShowChooserPopup(Language.WindowSelectRoomTitle, roomBooking, item => item.Room + "\n(" + item.Booking + ")");

            if (resultRoomBookingFromViewMenu == null)
            {
                ShowCaterBookMenu(viewManager, receiptPrinter, Language.WindowsSelectRoomNotFound ?? "");
                return;
            }

            // Prints only the orders that match both the room and the booking.
            CaterBookDetailedReportByRoomIdBookingId(receiptPrinter, shift, resultRoomBookingFromViewMenu.Room, resultRoomBookingFromViewMenu.Booking);
            PluginContext.Operations.AddNotificationMessage(Language.PrintOrdersPrinting + " (" + notifyEnough + ")", this.PaymentSystemKey, TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Provider, property id and password are edited on a copy of the loaded settings, and the
        /// copy is saved after every pass, including the pass in which the cashier leaves the menu.
        /// </summary>
        private void ShowCaterBookSettingsMenu(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            var runMenu = true;
            while (runMenu)
            {
                // Settings are reloaded at the top of each pass, so the copy starts from what was
                // last saved.
                IsolatedSettingsFactory.Load();
                PluginIsolatedSettings tempIsolatedSettings = new PluginIsolatedSettings(PluginHelpers.IsolatedSettings);
                var actionToExecuteSettings = viewManager.ShowChooserPopup("Configuration", CaterBookMenu.getSettingsMenu, menuSelect);

                if (actionToExecuteSettings != null)
                {
                    switch (actionToExecuteSettings.Id)
                    {
                        case 1: // Показать настройки
                            // Asks for the receipt printer with the flag set and discards the
                            // result. The popup then shows the provider and property id, with the
                            // password masked.
                            _ = PluginContext.Operations.TryGetReceiptChequePrinter(true);
                            viewManager.ShowOkPopup("CaterBook", $"Provider : {tempIsolatedSettings.Provider}\nPropertyID : {tempIsolatedSettings.PropertyID}\nPass : *******");
                            break;
                        case 2: // Устанаовить провайдер
                            var tempProvider = viewManager.ShowKeyboard(Language.SetProviderMenu, tempIsolatedSettings?.Provider ?? string.Empty, false, 60, false);
                            // Breaks unless the entry is not null, differs from the current value,
                            // and the cashier confirms. For example, keeping the shown text or
                            // cancelling the keyboard leaves the old provider in place.
                            if (!(tempProvider?.Equals(tempIsolatedSettings.Provider) == false) || !AreYouSureYesNo(viewManager, Language.SetProviderMenu))
                            { break; }
                            tempIsolatedSettings.Provider = tempProvider;
                            PluginContext.Log.Warn("User changed Provider");
                            break;
                        case 3: // Установить свойство
                            var tempPropertyID = viewManager.ShowKeyboard(Language.SetPropertyIDMenu, tempIsolatedSettings?.PropertyID ?? string.Empty, false, 60, false);
                            if (!(tempPropertyID?.Equals(tempIsolatedSettings.PropertyID) == false) || !AreYouSureYesNo(viewManager, Language.SetPropertyIDMenu))
                            { break; }
                            tempIsolatedSettings.PropertyID = tempPropertyID;
                            PluginContext.Log.Warn("User changed PropertyID");
                            break;
                        case 4: // Установить пароль
                            // The password keyboard masks the input, since its last argument is
                            // true. The same change-and-confirm rule as for the other fields
                            // applies.
                            var tempPass = viewManager.ShowKeyboard(Language.SetPasswordMenu, tempIsolatedSettings?.Pass ?? string.Empty, false, 60, true);
                            if (!(tempPass?.Equals(tempIsolatedSettings.Pass) == false) || !AreYouSureYesNo(viewManager, Language.SetPasswordMenu))
                            { break; }
                            tempIsolatedSettings.Pass = tempPass;
                            PluginContext.Log.Warn("User changed Pass");
                            break;
                    }
                }
                else
                {
                    // A null choice ends the loop, but the save below still runs once more, with
                    // the copy unchanged.
                    runMenu = false;
                }

                IsolatedSettingsFactory.Save(tempIsolatedSettings);
            }
        }

        /// <summary>
        /// Yes/no popup titled with the menu item, with the are-you-sure text formatted around it;
        /// true means go ahead.
        /// </summary>
        private bool AreYouSureYesNo(IViewManager viewManager, string MenuItem)
        {
            return viewManager.ShowYesNoPopup(MenuItem, string.Format(Language.AreYouSure, MenuItem));
        }

        /// <summary>
        /// Runs after the host adds this payment. With consent it removes other payment types that
        /// carry a non-zero sum; then, depending on the cashier's answer about the chosen room, it
        /// either sets this payment to the order total or deletes it.
        /// </summary>
        public void OnPaymentAdded(IOrder order1, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The credentials from the stored PIN are needed by every DeletePaymentItem and
            // ChangePaymentItemSum call below.
            var credentials = operationService.AuthenticateByPin(this.credentialPin);
            PluginContext.Log.Info("OnPaymentAdded:: Get credentials.");

            // The order is read again by id through GetOrderSafe, and its payments decide what is
            // removed below.
            var order = this.GetOrderSafe(order1.Id);
            PluginContext.Log.Info("OnPaymentAdded:: Get order.");
            #region Bugfix order and system payment
            // Payments are told apart by type name, so any payment whose type is not named exactly
            // CaterBook counts as another system.
            IEnumerable<IPaymentItem> exceptiononlyOnePaymentSystem = order.Payments.Where(si => !si.Type.Name.Equals(PaymentSystemName));
            if (exceptiononlyOnePaymentSystem.Any() == true)
            {
                // If every other payment is zero, they stay and no question is asked. Once any of
                // them is non-zero, and the cashier agrees, all of them are deleted, the zero ones
                // included.
                if (exceptiononlyOnePaymentSystem.Where(nn => nn.Sum > decimal.Zero).Count() > 0)
                {
                    PluginContext.Log.Warn("When you work with " + PaymentSystemName + " you can use this one system only. All others payments will be deleted after confirmation");
                    bool exptok = viewManager.ShowYesNoPopup(Language.WarningTitle, Language.OnlyOnePaymentSystem);
                    PluginContext.Log.Info("OnPaymentAdded:: " + Language.OnlyOnePaymentSystem + $" : ({(exptok == true ? "YES" : "NO")}).");
                    if (exptok == false)
                    {
                        PluginContext.Log.Warn("Operation canceled.");
                        // A refusal returns before the room check, so this payment keeps the sum
                        // it was added with.
                        return;
                    }
                    else
                    {
                        PluginContext.Log.Warn($"Found {exceptiononlyOnePaymentSystem.Count()} operation(s) except {PaymentSystemName}.");
                        // The order is fetched again before each delete, so every
                        // DeletePaymentItem call gets the order in its current state; a missing
                        // order fails the whole operation.
                        foreach (IPaymentItem exception in exceptiononlyOnePaymentSystem)
                        {
                            IOrder ordDeletePayment = GetOrderSafe(order1.Id);
                            if (ordDeletePayment == null)
                            {
                                PluginContext.Log.Error("OnPaymentAdded ordDeletePayment has null");
                                throw new PaymentActionFailedException();
                            }
                            operationService.DeletePaymentItem(exception, ordDeletePayment, credentials);
                        }
                        PluginContext.Log.Warn($"Deleted {exceptiononlyOnePaymentSystem.Count()} operation(s) except {PaymentSystemName}.");
                    }
                }


            }
            else
            {
                PluginContext.Log.Info("OnPaymentAdded:: No payment to delete.");
            }
            #endregion


            CloudHookEPOSAPIResponse.rootItem roomDetail = null;
            // Reads back the room chosen in CollectData. Without one, nothing is confirmed and
            // only the error at the end is logged.
            roomDetail = context.GetCustomData<CloudHookEPOSAPIResponse.rootItem>();

            if (roomDetail != null)
            {
                PluginContext.Log.Info("OnPaymentAdded:: Get roomDetail success.");

                // recheck openning order Popup. Check if this order can be paid.
                bool exptok = viewManager.ShowYesNoPopup(Language.WindowContinuePaymentTitle, $"{string.Format(Language.WindowContinuePaymentString, new object[] { roomDetail.RoomID, roomDetail.GuestName, roomDetail.Guests, roomDetail.Notes, roomDetail.Departure })}");
                PluginContext.Log.Info("OnPaymentAdded:: " + Language.WindowContinuePaymentTitle + $" : ({(exptok == true ? "YES" : "NO")}).");

                if (exptok == true)
                {
                    PluginContext.Log.Info("OnPaymentAdded:: Get order.");

                    IOrder orderUpdate = GetOrderSafe(order1.Id);
                    if (orderUpdate == null)
                    {
                        PluginContext.Log.Error("OnPaymentAdded orderUpdate has null");
                        throw new PaymentActionFailedException();
                    }

                    PluginContext.Log.Info("OnPaymentAdded:: Refresh order before pay");
                    // Sets this payment to the order's full ResultSum, which makes Pay's check
                    // that sum equals ResultSum pass. The return skips the error log below.
                    operationService.ChangePaymentItemSum(orderUpdate.ResultSum, null, orderUpdate.ResultSum, paymentItem, orderUpdate, credentials);
                    PluginContext.Log.Info("OnPaymentAdded:: Order data changed.");
                    return;

                } else
                {

                    PluginContext.Log.Info("OnPaymentAdded:: Get order.");

                    IOrder orderDelete = GetOrderSafe(order1.Id);
                    if (orderDelete == null)
                    {
                        PluginContext.Log.Error("OnPaymentAdded ordDelete has null");
                        throw new PaymentActionFailedException();
                    }

                    PluginContext.Log.Info("OnPaymentAdded:: Refresh order before pay");
                    // On refusal the stored room is replaced by an empty string and this payment
                    // item is deleted.
                    context.SetCustomData(String.Empty);
                    PluginContext.Log.Info("OnPaymentAdded:: Clear CustomData");
                    operationService.DeletePaymentItem(paymentItem, orderDelete, credentials);
                    PluginContext.Log.Info("OnPaymentAdded:: DeletePayment.");

                }
            }

            // Reached when no room was stored or after the cashier refused it; the confirmed path
            // has already returned.
            PluginContext.Log.Error("Payment system " + PaymentSystemName + " not found. Operation can't be continue normal.");
        }

        /// <summary>
        /// Always allows editing a preliminary payment.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Процесс оплаты заказа посредством привязанного аккаунта. Проверка общей суммы с процессом рекольКуляции.
        /// </summary>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Requires the payment to cover the whole order and builds one posttransactions line
            // per product, compound component and modifier. It sends the lines, and stores the
            // order in the open shift only after the service has accepted them.
            PluginContext.Log.Info($"Pay {sum}");
            // At DebugLevel 4 or more the full order is serialized to the log between separator
            // lines.
            if (DebugLevel > 3)
            {
                PluginContext.Log.Info("=========================================================");
                WriteLog(order);
                PluginContext.Log.Info("=========================================================");
            }

            // Partial payments are refused: the sum must equal order.ResultSum exactly, which
            // OnPaymentAdded arranges.
            if (order.ResultSum != sum)
            {
                PluginContext.Log.Error(Language.SendMsgSumShouldBeEquialent);
                throw new PaymentActionFailedException(Language.SendMsgSumShouldBeEquialent);
            }

            // The room chosen in CollectData; without it the payment fails with the not-found
            // message.
            CloudHookEPOSAPIResponse.rootItem roomDetail = context.GetCustomData<CloudHookEPOSAPIResponse.rootItem>();
            if (roomDetail == null)
            {
                throw new PaymentActionFailedException(Language.WindowsSelectRoomNotFound);
            }

            // The posttransactions root carries only provider and pass; the property id goes on
            // each transaction line instead.
            CloudHookEPOSAPIRequest.root oRequest = new CloudHookEPOSAPIRequest.root
            {
                provider = PluginHelpers.IsolatedSettings.Provider,
                pass = PluginHelpers.IsolatedSettings.Pass,
                type = "posttransactions",
            };

            List<CloudHookEPOSAPIRequest.rootCodeTransaction> transactionList = new List<CloudHookEPOSAPIRequest.rootCodeTransaction>();
            // Items are read from a fresh copy of the order taken from the operation service.
            IOrder tOrder = operationService.GetOrderById(order.Id);

            #region Work with goods
            // Gathers the Products rows that are saved with the order once the send succeeds.
            EntitySet<Products> productL = new EntitySet<Products>();

            try
            {
                PluginContext.Log.Info($"|- PAY OPERATION SUM: {order.ResultSum}");

                // Deleted items are skipped. Product items and compound items are handled; any
                // other item kind adds nothing.
                foreach (IOrderRootItem item in tOrder.Items)
                {
                    if (item is IOrderProductItem)
                    {
                        PluginContext.Log.Info("|- IOrderProductItem");
                        var orderItem = item as IOrderProductItem;

                        if (!orderItem.Deleted)
                        {
                            PluginContext.Log.Info($"|- Found good . {orderItem.Product.Name} / {orderItem.Amount} / {orderItem.ResultSum}");

                            #region Good initialize
                            // The Products row mirrors the item for the local reports. VAT is the
                            // tax percent truncated to an int, or 0 when there is none.
                            Products product = new Products()
                            {
                                ProductId = orderItem.Id.ToString(),
                                ItemName = orderItem.Product.Name,
                                ItemPrice = orderItem.Price,
                                ItemQuantity = orderItem.Amount,
                                ItemResultSum = orderItem.ResultSum,
                                ItemMeasuring = orderItem.Product.MeasuringUnitName,
                                ItemCost = orderItem.Cost,
                                VAT = (int?)orderItem.TaxPercent.GetValueOrDefault(),
                                Kitchen = orderItem.Kitchen.Name,
                            };
                            #endregion

                            #region Create good as line for POST
                            // Each line has quantity 1 and carries the whole line total in value,
                            // in hundredths, truncated by the int cast: a ResultSum of 12.345
                            // becomes 1234. The description keeps the real amount and unit.
                            CloudHookEPOSAPIRequest.rootCodeTransaction transactionGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
                            {
                                PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                                BookingID = roomDetail.BookingID,
                                value = (Int32)(100 * orderItem.ResultSum),
                                quantity = 1,
                                Department = "EPOS Sale",
                                description = $"{orderItem.Product.Name}, {orderItem.Amount} {orderItem.Product.MeasuringUnitName}",
                                RoomID = roomDetail.RoomID,

                                VATSpecified = true,
                                VAT = (Int32)(orderItem.TaxPercent).GetValueOrDefault(decimal.Zero),

                                TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                                SaleType = "Sale",
                            };
                            #endregion

                            #region Save discout info
                            // Cost minus ResultSum is the discount; a positive value appends disc.
                            // and a negative one surch., each with its absolute value. For
                            // example, Cost 10.00 and ResultSum 8.50 give Discount 150 and the
                            // text , disc. 1.50.
                            if (orderItem.Cost != orderItem.ResultSum)
                            {
                                transactionGood.DiscountSpecified = true;
                                transactionGood.Discount = (Int32)(100 * (orderItem.Cost - orderItem.ResultSum));

                                product.DiscountSum = orderItem.Cost - orderItem.ResultSum;
                                if (transactionGood.Discount > 0) transactionGood.description += $", disc. {Math.Abs(product.DiscountSum.GetValueOrDefault())}";
                                if (transactionGood.Discount < 0) transactionGood.description += $", surch. {Math.Abs(product.DiscountSum.GetValueOrDefault())}";
                                PluginContext.Log.Info($"|- Good has {(product.DiscountSum.GetValueOrDefault() > decimal.Zero ? "discount" : "surcharge")} {Math.Abs(product.DiscountSum.GetValueOrDefault())}.");
                            }
                            #endregion

                            #region add good to actions list
                            transactionList.Add(transactionGood);
                            PluginContext.Log.Info($"|- Good has been added to transaction list.");
                            #endregion

                            #region Work with modifiers
                            // Each assigned modifier becomes a line of its own through
                            // PayProductModifiers and is also attached to this product row.
                            if (orderItem.AssignedModifiers != null && orderItem.AssignedModifiers.Count > 0)
                            {
                                PluginContext.Log.Info($"|-- Total modifiers to good found(s) : {orderItem.AssignedModifiers.Count} ");

                                foreach (IOrderModifierItem itemModif in orderItem.AssignedModifiers)
                                {
                                    if (!itemModif.Deleted)
                                    {
                                        PayProductModifiers(roomDetail.RoomID, roomDetail.BookingID, itemModif, ref product, ref transactionList);
                                        PluginContext.Log.Info($"|--- Found and added modifiers to good . {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum} ");
                                    }
                                }

                                PluginContext.Log.Info("|-- Total modifiers to good operation completed.");
                            }

                            #endregion

                            #region save good to product list
                            // The row is added after its modifiers, so ProductModifiers is already
                            // filled by then.
                            productL.Add(product);
                            PluginContext.Log.Info($"|- Product added to productList.");
                            #endregion

                        }
                    }
                    else if (item is IOrderCompoundItem)
                    {
                        PluginContext.Log.Info("|- IOrderCompoundItem");
                        var orderItemCompound = item as IOrderCompoundItem;

                        if (!orderItemCompound.Deleted)
                        {
                            Products product = new Products();

                            // Quantity used for each component: 1 when both components exist,
                            // 0.500 when one is missing. With only a primary component, its line
                            // then reads name, 0.500 unit.
                            decimal amountCalculate = 1;
                            if (orderItemCompound.PrimaryComponent == null || orderItemCompound.SecondaryComponent == null)
                            { amountCalculate = 0.500m; }

                            #region save primary component of compond and component of bundle
                            if (orderItemCompound.PrimaryComponent != null)
                            {
                                PluginContext.Log.Info($"|- Found primary component. {orderItemCompound.PrimaryComponent.Product.Name} / {orderItemCompound.PrimaryComponent.ResultSum}");

                                #region Initialize Good
                                Products productPrimaryComponent = new Products()
                                {
                                    ProductId = orderItemCompound.PrimaryComponent.Id.ToString(),
                                    ItemName = orderItemCompound.PrimaryComponent.Product.Name,
                                    ItemPrice = orderItemCompound.PrimaryComponent.Price,
                                    ItemQuantity = amountCalculate,
                                    ItemResultSum = orderItemCompound.PrimaryComponent.ResultSum,
                                    ItemMeasuring = orderItemCompound.PrimaryComponent.Product.MeasuringUnitName,
                                    ItemCost = orderItemCompound.PrimaryComponent.Cost,
                                    VAT = (int?)orderItemCompound.PrimaryComponent.TaxPercent.GetValueOrDefault(),
                                    Kitchen = orderItemCompound.Kitchen.Name,
                                };
                                // product now points at the primary row; the modifier calls below
                                // attach to whatever product holds when they run.
                                product = productPrimaryComponent;
                                #endregion

                                #region Create good as line for POST
                                CloudHookEPOSAPIRequest.rootCodeTransaction transactionPrimaryComponent = new CloudHookEPOSAPIRequest.rootCodeTransaction
                                {
                                    PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                                    BookingID = roomDetail.BookingID,

                                    value = (Int32)(100 * orderItemCompound.PrimaryComponent.ResultSum),
                                    quantity = 1,
                                    Department = "EPOS Sale",
                                    description = $"{orderItemCompound.PrimaryComponent.Product.Name}, {amountCalculate} {orderItemCompound.PrimaryComponent.Product.MeasuringUnitName}",
                                    RoomID = roomDetail.RoomID,

                                    VATSpecified = true,
                                    VAT = (Int32)(orderItemCompound.PrimaryComponent.TaxPercent).GetValueOrDefault(decimal.Zero),

                                    TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                    TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                                    SaleType = "Sale",
                                };

                                #endregion

                                #region Save discout info
                                if (orderItemCompound.PrimaryComponent.Cost != orderItemCompound.PrimaryComponent.ResultSum)
                                {
                                    transactionPrimaryComponent.DiscountSpecified = true;
                                    transactionPrimaryComponent.Discount = (Int32)(100 * (orderItemCompound.PrimaryComponent.Cost - orderItemCompound.PrimaryComponent.ResultSum));

                                    productPrimaryComponent.DiscountSum = orderItemCompound.PrimaryComponent.Cost - orderItemCompound.PrimaryComponent.ResultSum;
                                    if (transactionPrimaryComponent.Discount > 0) transactionPrimaryComponent.description += $", disc. {Math.Abs(productPrimaryComponent.DiscountSum.GetValueOrDefault())}";
                                    if (transactionPrimaryComponent.Discount < 0) transactionPrimaryComponent.description += $", surch. {Math.Abs(productPrimaryComponent.DiscountSum.GetValueOrDefault())}";
                                    PluginContext.Log.Info($"|- Primary component has {( productPrimaryComponent.DiscountSum.GetValueOrDefault() > decimal.Zero ? "discount" : "surcharge")} {Math.Abs( productPrimaryComponent.DiscountSum.GetValueOrDefault())}.");
                                }
                                #endregion

                                #region add good to actions list
                                transactionList.Add(transactionPrimaryComponent);
                                PluginContext.Log.Info($"|- Primary component has been added to transaction list.");
                                #endregion

                                #region Work with modifiers
                                if (orderItemCompound.PrimaryComponent.Modifiers != null && orderItemCompound.PrimaryComponent.Modifiers.Count > 0)
                                {
                                    PluginContext.Log.Info($"|-- Total modifiers to primary component found(s) : {orderItemCompound.PrimaryComponent.Modifiers.Count} ");

                                    foreach (IOrderModifierItem itemModif in orderItemCompound.PrimaryComponent.Modifiers)
                                    {
                                        if (!itemModif.Deleted)
                                        {
                                            PayProductModifiers(roomDetail.RoomID, roomDetail.BookingID, itemModif, ref productPrimaryComponent, ref transactionList);
                                            PluginContext.Log.Info($"|--- Found and added modifiers to primary component . {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum} ");
                                        }
                                    }

                                    PluginContext.Log.Info("|-- Total modifiers to primary component operation completed.");
                                }
                                #endregion

                                PluginContext.Log.Info($"|- Primary component operation completed.");
                            }
                            #endregion

                            #region save secondary component of compond
                            if (orderItemCompound.SecondaryComponent != null)
                            {
                                PluginContext.Log.Info($"|- Found secondary component. {orderItemCompound.SecondaryComponent.Product.Name} / {orderItemCompound.SecondaryComponent.ResultSum} ");

                                #region Initialize Good
                                Products productSecondaryComponent = new Products()
                                {
                                    ProductId = orderItemCompound.SecondaryComponent.Id.ToString(),
                                    ItemName = orderItemCompound.SecondaryComponent.Product.Name,
                                    ItemPrice = orderItemCompound.SecondaryComponent.Price,
                                    ItemQuantity = amountCalculate,
                                    ItemMeasuring = orderItemCompound.SecondaryComponent.Product.MeasuringUnitName,
                                    ItemResultSum = orderItemCompound.SecondaryComponent.ResultSum,
                                    ItemCost = orderItemCompound.SecondaryComponent.Cost,
                                    VAT = (int?)orderItemCompound.SecondaryComponent.TaxPercent.GetValueOrDefault(),
                                    Kitchen = orderItemCompound.Kitchen.Name,
                                };
                                #endregion

                                #region Create good as line for POST

                                CloudHookEPOSAPIRequest.rootCodeTransaction transactionSecondaryComponent = new CloudHookEPOSAPIRequest.rootCodeTransaction
                                {
                                    PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                                    BookingID = roomDetail.BookingID,

                                    value = (Int32)(100 * orderItemCompound.SecondaryComponent.ResultSum),
                                    quantity = 1,
                                    Department = "EPOS Sale",
                                    description = $"{orderItemCompound.SecondaryComponent.Product.Name}, {amountCalculate} {orderItemCompound.SecondaryComponent.Product.MeasuringUnitName}",
                                    RoomID = roomDetail.RoomID,

                                    VATSpecified = true,
                                    VAT = (Int32)(orderItemCompound.SecondaryComponent.TaxPercent).GetValueOrDefault(decimal.Zero),

                                    TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                    TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                                    SaleType = "Sale",
                                };
                                #endregion

                                #region Save discout info
                                if (orderItemCompound.SecondaryComponent.Cost != orderItemCompound.SecondaryComponent.ResultSum)
                                {
                                    transactionSecondaryComponent.DiscountSpecified = true;
                                    transactionSecondaryComponent.Discount = (Int32)(100 * (orderItemCompound.SecondaryComponent.Cost - orderItemCompound.SecondaryComponent.ResultSum));

                                    productSecondaryComponent.DiscountSum = orderItemCompound.SecondaryComponent.Cost - orderItemCompound.SecondaryComponent.ResultSum;
                                    if (transactionSecondaryComponent.Discount > 0) transactionSecondaryComponent.description += $", disc. {Math.Abs(productSecondaryComponent.DiscountSum.GetValueOrDefault())}";
                                    if (transactionSecondaryComponent.Discount < 0) transactionSecondaryComponent.description += $", surch. {Math.Abs(productSecondaryComponent.DiscountSum.GetValueOrDefault())}";
                                    PluginContext.Log.Info($"|- Secondary component has {(productSecondaryComponent.DiscountSum.GetValueOrDefault() > decimal.Zero ? "discount" : "surcharge")} {Math.Abs(productSecondaryComponent.DiscountSum.GetValueOrDefault())}.");
                                }
                                #endregion

                                #region add good to actions list
                                transactionList.Add(transactionSecondaryComponent);
                                PluginContext.Log.Info($"|- Secondary component has been added to transaction list.");
                                #endregion

                                #region Work with modifiers
                                if (orderItemCompound.SecondaryComponent.Modifiers != null && orderItemCompound.SecondaryComponent.Modifiers.Count > 0)
                                {
                                    PluginContext.Log.Info($"|-- Total modifiers to secondary component found(s) : {orderItemCompound.SecondaryComponent.Modifiers.Count} ");

                                    foreach (IOrderModifierItem itemModif in orderItemCompound.SecondaryComponent.Modifiers)
                                    {
                                        if (!itemModif.Deleted)
                                        {
                                            // Passes product, not productSecondaryComponent. With
                                            // a primary component present, these modifiers are
                                            // therefore stored under the primary row, and their
                                            // descriptions start with the primary name.
                                            PayProductModifiers(roomDetail.RoomID, roomDetail.BookingID, itemModif, ref product, ref transactionList);
                                            PluginContext.Log.Info($"|--- Found and added modifiers to secondary component . {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum} ");
                                        }
                                    }

                                    PluginContext.Log.Info("|-- Total modifiers to secondary component operation completed.");
                                }

                                // Without a primary component, the secondary row becomes product
                                // and is saved once below. With one, the secondary row is saved
                                // here and the primary row below, giving two rows.
                                if (orderItemCompound.PrimaryComponent == null)
                                {
                                    PluginContext.Log.Info("|-- Primary component is null, but secondary component not nulled. productL working as SecondaryComponent.");
                                    product = productSecondaryComponent;
                                } else
                                    productL.Add(productSecondaryComponent);
                                #endregion
                                PluginContext.Log.Info($"|- Secondary component operation completed.");
                            }
                            #endregion

                            #region save to list commonmodifiers
                            // Common modifiers go under product, which by now is the primary row
                            // or, without one, the secondary row.
                            if (orderItemCompound.CommonModifiers != null && orderItemCompound.CommonModifiers.Count > 0)
                            {
                                PluginContext.Log.Info($"|- Total common modifiers to goods found(s) : {orderItemCompound.CommonModifiers.Count} ");
                                foreach (IOrderModifierItem itemModif in orderItemCompound.CommonModifiers)
                                {
                                    if (!itemModif.Deleted)
                                    {
                                        PayProductModifiers(roomDetail.RoomID, roomDetail.BookingID, itemModif, ref product, ref transactionList);
                                        PluginContext.Log.Info($"|--- Found modifiers to goods. {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum} ");
                                    }
                                }

                                PluginContext.Log.Info($"|- Total common modifiers to goods operation completed.");
                            }
                            #endregion

                            // For a compound with neither component, product is still the blank
                            // row created at the start of this branch.
                            productL.Add(product);
                            PluginContext.Log.Info($"|- Product added to productList.");
                        }
                    }
                }

                #region prepare transactions list
                // Transactions are attached only after every line has been built. Any exception
                // while building becomes ErrorFatalInPlugin, and nothing is sent.
                oRequest.code = new CloudHookEPOSAPIRequest.rootCode
                {
                    transaction = transactionList
                };
                PluginContext.Log.Info("Transaction list prepared.");
                
                #endregion

            }
            catch (Exception e1)
            {
                #region operations error in transactions list
                // With level 0, the exception text is written whenever DebugLevel is 1 or more.
                WriteLog(e1, 0);
                PluginContext.Log.Error( "Operations to preparing data before send failed. Payment operation can't be completed.");
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin);
                #endregion
            }

            #endregion

            #region Send data to provider 
            try
            {
                // RequestXml throws on a bad status or an answer with errors, so a refused post
                // is not written locally.
                oRequest.ObjectToXml().RequestXml();
            }
            catch (Exception e1)
            {
                WriteLog(e1, 0);
                PluginContext.Log.Error("Response parsing isn't correct. Please check. " + e1.Message);
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin + "\n" + e1.Message);
            }
            #endregion

            #region Add to DB operations info.
            try
            {
                PluginContext.Log.Info("Add operations into DB.");

                // GetOpenShiftDB creates a shift if none is open, so the order always has a shift
                // to join.
                Shifts shiftsDB = GetOpenShiftDB();
                // The first payment in a shift names its point of sale; later payments keep that
                // name.
                if (shiftsDB.PointOfSale == null)
                {
                    shiftsDB.PointOfSale = pointOfSale.Name;
                }

                // Stored with State Sale. ReturnPayment later finds it by OrderId text and copies
                // it as a refund, and the reports read these fields.
                Orders orderDB = new Orders
                {
                    OpenTime = tOrder.OpenTime,
                    BillTime = tOrder.BillTime,

                    OrderId = tOrder.Id.ToString(),
                    OrderNumber = tOrder.Number.ToString(),

                    FullSum = tOrder.FullSum,
                    ResultSum = tOrder.ResultSum,

                    Departure = roomDetail.Departure,
                    Arrival = roomDetail.Arrival,

                    BookingId = roomDetail.BookingID,
                    PropertyId = roomDetail.PropertyID,
                    RoomID = roomDetail.RoomID,

                    State = (int)EnumOrderState.Sale,
                    Products = productL
                };

                // Order-level discounts are kept by discount type name and sum, so detailed
                // receipts can print a subtotal and one line per discount.
                IReadOnlyList<IAppliedDiscountItem> orderAppliedDisc = operationService.GetOrderAppliedDiscounts(order);
                if (orderAppliedDisc.Count > 0)
                {
                    PluginContext.Log.Info("Found discounts in order to operations into DB.");
                    EntitySet<OrdersDiscount> orderDiscountDB = new EntitySet<OrdersDiscount>();

                    foreach (IAppliedDiscountItem discountItem in orderAppliedDisc)
                    {
                        orderDiscountDB.Add(new OrdersDiscount
                        {
                            DiscountName = discountItem.Discount.DiscountType.Name,
                            DiscountSum = discountItem.DiscountSum
                        });
                    }

                    orderDB.OrdersDiscount = orderDiscountDB;
                    PluginContext.Log.Info("Found discounts in order to operations into DB operation completed.");
                }

                // Adding the order to the shift's Orders set attaches it together with its
                // products, modifiers and discounts, and one SubmitChanges writes them all.
                shiftsDB.Orders.Add(orderDB);
                cbpContext.SubmitChanges();
                PluginContext.Log.Info("Add operations into DB completed.");

            } catch (Exception e1)
            {
                WriteLog(e1, 0);
                PluginContext.Log.Error( "Data can't be wrote to DB");
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin);
            }
            #endregion
        }

        /// <summary>
        /// Функция добавляет модификторы в структуру Product и добавлят в структуру Transaction для отправки на сервер.
        /// </summary>
        private void PayProductModifiers(string roomId, string bookingId, IOrderModifierItem itemModif, ref Products productL, ref List<CloudHookEPOSAPIRequest.rootCodeTransaction> transactionList)
        {
            // Builds a ProductModifiers row for the given product and a separate sale line
            // described as product - modifier, amount unit. The row is appended to
            // productL.ProductModifiers and the line to transactionList.
            ProductModifiers productModifier = new ProductModifiers()
            {
                ModId = itemModif.Id.ToString(),
                Kitchen = itemModif.Kitchen.Name,
                ModCost = itemModif.Cost,
                ModName = itemModif.Product.Name,
                ModPrice = itemModif.Price,
                ModQuantity = itemModif.Amount,
                ModMeasuring = itemModif.Product.MeasuringUnitName,
                VAT = (int?)itemModif.TaxPercent.GetValueOrDefault(decimal.Zero),
                ModResultSum = itemModif.ResultSum,

            };

            // Same hundredths truncation as the product lines, and quantity stays 1 whatever the
            // modifier amount.
            CloudHookEPOSAPIRequest.rootCodeTransaction transactionGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
            {
                PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                BookingID = bookingId,
                value = (Int32)(100 * itemModif.ResultSum),
                quantity = 1,
                Department = "EPOS Sale",
                description = $"{productL.ItemName} - {itemModif.Product.Name}, {itemModif.Amount} {itemModif.Product.MeasuringUnitName}",
                RoomID = roomId,

                VATSpecified = true,
                VAT = (Int32)(itemModif.TaxPercent).GetValueOrDefault(decimal.Zero),

                TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                SaleType = "Sale",
            };

            #region Save discout info
            // Same discount sign rule as the product lines; here the description uses a space
            // before the comma, as in  , disc. 1.50.
            if (itemModif.Cost != itemModif.ResultSum)
            {
                productModifier.DiscountSum = itemModif.Cost - itemModif.ResultSum;

                transactionGood.DiscountSpecified = true;
                transactionGood.Discount = (Int32)(100 * (itemModif.Cost - itemModif.ResultSum));

                if (productModifier.DiscountSum > 0) transactionGood.description += $" , disc. {Math.Abs(productModifier.DiscountSum.GetValueOrDefault())}";
                if (productModifier.DiscountSum < 0) transactionGood.description += $" , surch. {Math.Abs(productModifier.DiscountSum.GetValueOrDefault())}";
                PluginContext.Log.Info($"|--- Modifier has {( productModifier.DiscountSum.GetValueOrDefault() > decimal.Zero ? "discount" : "surcharge")} {Math.Abs( productModifier.DiscountSum.GetValueOrDefault())}.");
            }
            #endregion

            productL.ProductModifiers.Add(productModifier);
            PluginContext.Log.Info($"|--- Product modifier has been added to productL.");

            transactionList.Add(transactionGood);
            PluginContext.Log.Info($"|- Product modifier has been added to transaction list.");
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Silent payment is not supported; CanPaySilently returns false to match.
            throw new NotSupportedException();
        }


        /// <summary>
        /// Builds the receipt markup for one stored order: a heading by state, then time, order
        /// number, room and booking, product and modifier lines, optional subtotal and discounts,
        /// and the total. Callers add the returned element into a larger document.
        /// </summary>
        private XElement CaterBookDetailedReport(Orders order)
        {

            XElement orderReport = new XElement("doc");

            orderReport.Add(new XElement("line", new XAttribute("symbols", " ")));

            orderReport.Add(new XElement("line"));
            // Sale and SaleRefund both print the payment heading, Refund prints the refund
            // heading, and any other state leaves the line empty.
            orderReport.Add(new XElement("center", (order.State == (int)EnumOrderState.Sale) ? Language.DetailedReportChequePaymentReceipt : ((order.State== (int)EnumOrderState.SaleRefund) ? Language.DetailedReportChequePaymentReceipt :((order.State == (int)EnumOrderState.Refund)? Language.DetailedReportChequeRefundReceipt : "")) ));
            orderReport.Add(new XElement("line"));


            orderReport.Add(new XElement("line", new XAttribute("symbols", " ")));

            // BillTime.Value needs a stored bill time; Pay copies it from the host order.
            orderReport.Add(new XElement("pair",
                   new XAttribute("left", Language.ReportChequeTime),
                   new XAttribute("right", $"{order.BillTime.Value.ToString("HH:mm:ss")}"),
                   new XAttribute("fit", "right")));

            orderReport.Add(new XElement("pair",
                   new XAttribute("left", Language.DetailedReportChequeOrderNo),
                   new XAttribute("right", $"{order.OrderNumber}"),
                   new XAttribute("fit", "right")));

            orderReport.Add(new XElement("pair",
                   new XAttribute("left", Language.DetailedReportChequeRoomID),
                   new XAttribute("right", $"{order.RoomID}"),
                   new XAttribute("fit", "right")));

            orderReport.Add(new XElement("pair",
                   new XAttribute("left", Language.DetailedReportChequeBookingID),
                   new XAttribute("right", $"{order.BookingId}"),
                   new XAttribute("fit", "right")));

            orderReport.Add(new XElement("line"));

            // Quantities are rounded to 3 decimals and sums to 2 with banker's rounding, so 2.345
            // prints as 2.34 and 2.355 as 2.36.
            foreach (var prod in order.Products)
            {
                orderReport.Add(new XElement("pair",
                    new XAttribute("left", $"{prod.ItemName}, {decimal.Round(prod.ItemQuantity.GetValueOrDefault(), 3, System.MidpointRounding.ToEven)} ({prod.ItemMeasuring})"),
                    new XAttribute("right", decimal.Round(prod.ItemResultSum.GetValueOrDefault(), 2, System.MidpointRounding.ToEven)),
                    new XAttribute("fit", "right")));

                if (prod.ProductModifiers != null && prod.ProductModifiers.Count > 0)
                {
                    orderReport.Add(new XElement("center", Language.DetailedReportChequeModifiers));
                    foreach (var mod in prod.ProductModifiers)
                    {
                        orderReport.Add(new XElement("pair",
                            new XAttribute("left", $"{mod.ModName}, {decimal.Round(mod.ModQuantity.GetValueOrDefault(), 3, System.MidpointRounding.ToEven)} ({mod.ModMeasuring})"),
                            new XAttribute("right", decimal.Round(mod.ModResultSum.GetValueOrDefault(), 2, System.MidpointRounding.ToEven)),
                            new XAttribute("fit", "right")));
                    }
                }

            }

            // Subtotal and discount lines appear only for orders with stored discounts, and each
            // discount is printed negated.
            if (order.OrdersDiscount != null && order.OrdersDiscount.Any())
            {
                orderReport.Add(new XElement("line"));

                orderReport.Add(new XElement("pair",
                  new XAttribute("left", Language.DetailedReportSubtotal),
                  new XAttribute("right", order.FullSum),
                  new XAttribute("fit", "right")));

                foreach (OrdersDiscount discount in order.OrdersDiscount)
                {
                    orderReport.Add(new XElement("pair",
                      new XAttribute("left", discount.DiscountName),
                      new XAttribute("right", -discount.DiscountSum),
                      new XAttribute("fit", "right")));
                }
            }
            orderReport.Add(new XElement("line"));

            orderReport.Add(new XElement("pair",
              new XAttribute("left", Language.ReportChequeTotal),
              new XAttribute("right", order.ResultSum),
              new XAttribute("fit", "right")));

            orderReport.Add(new XElement("line"));
            orderReport.Add(new XElement("line", new XAttribute("symbols", " ")));
            orderReport.Add(new XElement("line", new XAttribute("symbols", " ")));

            return orderReport;
        }

        /// <summary>
        /// Returns a Document with a shift header and the stored order's receipt. When the order is
        /// not in the database, for example after its shift was pruned, it shows a notification and
        /// returns null.
        /// </summary>
        private Document CaterBookDetailedReportByOrderId(Guid orderId, bool pageCutting = false)
        {
            // OrderId is stored as Guid text, so the id is compared as a string.
            Orders orderData = cbpContext.Orders.FirstOrDefault(ord => ord.OrderId.Equals(orderId.ToString()));

            if (orderData != null)
            {
                #region Create Check Head
                Document result = new Document
                {
                    Markup = new XElement("doc",
                        new XElement("line", new XAttribute("symbols", "=")),
                        new XElement("center", string.Format(Language.DetailedReportChequeTitle, PaymentSystemKey)),
                        new XElement("line", new XAttribute("symbols", "=")),

                        new XElement("pair",
                            new XAttribute("left", Language.ReportChequeDate),
                            new XAttribute("right", $"{orderData.Shifts.Opened.GetValueOrDefault().ToString("dd/MM/yyyy")}"),
                            new XAttribute("fit", "right")),

                        new XElement("pair",
                            new XAttribute("left", Language.ReportChequeTime),
                            new XAttribute("right", $"{orderData.Shifts.Opened.GetValueOrDefault().ToString("HH:mm:ss")}"),
                            new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeTerminal),
                           new XAttribute("right", $"{orderData.Shifts.PointOfSale}"),
                           new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeShift),
                           new XAttribute("right", $"{orderData.Shifts.Id.ToString("000000")}"),
                           new XAttribute("fit", "right")))
                };
                #endregion

                // The page cut is added only on request; both button handlers call with the
                // default false.
                result.Markup.Add(CaterBookDetailedReport(orderData));

                // page cut
                if (pageCutting) result.Markup.Add(new XElement("pagecut"));

                return result;
            }

            PluginContext.Operations.AddNotificationMessage(Language.SummaryReportNotificationOrdersNotFound, this.PaymentSystemKey, new TimeSpan(0, 0, 5));
            return null;
        }

        /// <summary>
        /// Prints every stored order of the shift for one room and booking, in bill-time order,
        /// then the sales, refunds and their difference, and ends with a page cut.
        /// </summary>
        private void CaterBookDetailedReportByRoomIdBookingId(IReceiptPrinter receiptPrinter, Shifts shift, String Room, String Booking, bool pageCutting = true)
        {
            // Both room and booking must match, so the same room under another booking is left
            // out.
            var resultExtractByRoom = shift.Orders.OrderBy(dt => dt.BillTime).Where(room => room.RoomID.Equals(Room) && room.BookingId.Equals(Booking));

            if (resultExtractByRoom.Any())
            {
                ReceiptSlip result = new ReceiptSlip
                {
                    Doc = new XElement("doc",
                        new XElement("line", new XAttribute("symbols", "=")),
                        new XElement("center", string.Format(Language.DetailedReportChequeTitle, PaymentSystemKey)),
                        new XElement("line", new XAttribute("symbols", "=")),

                        new XElement("pair",
                            new XAttribute("left", Language.ReportChequeDate),
                            new XAttribute("right", $"{shift.Opened.GetValueOrDefault().Date.ToString("dd/MM/yyyy")}"),
                            new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeTerminal),
                           new XAttribute("right", $"{shift.PointOfSale}"),
                           new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeShift),
                           new XAttribute("right", $"{shift.Id.ToString("000000")}"),
                           new XAttribute("fit", "right")),

                        new XElement("line", new XAttribute("symbols", " ")))
                };

                foreach(var res in resultExtractByRoom)
                {
                    result.Doc.Add(CaterBookDetailedReport(res));
                }

                result.Doc.Add(new XElement("line", new XAttribute("symbols", " ")));
                result.Doc.Add(new XElement("line", new XAttribute("symbols", "=")));

                // Sale and SaleRefund count as sales, Refund as refunds. The refund copy keeps the
                // sale's positive ResultSum, so it is subtracted: a sale of 50 refunded within the
                // same shift gives sales 50, refunds 50 and total 0.
                var actOperation = resultExtractByRoom.Where(st => st.State.Equals((int)EnumOrderState.Sale) || st.State.Equals((int)EnumOrderState.SaleRefund)).Sum(s => s.ResultSum);
                var reOperation = resultExtractByRoom.Where(st => st.State.Equals((int)EnumOrderState.Refund)).Sum(s => s.ResultSum);
                var Total = (actOperation ?? 0) - (reOperation ?? 0);

                result.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportTotalSales),
                            new XAttribute("right", actOperation),
                            new XAttribute("fit", "right")));

                result.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportTotalRefunds),
                            new XAttribute("right", reOperation),
                            new XAttribute("fit", "right")));

                result.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportFullTotal),
                            new XAttribute("right", Total),
                            new XAttribute("fit", "right")));

                result.Doc.Add(new XElement("line", new XAttribute("symbols", "=")));
                result.Doc.Add(new XElement("line", new XAttribute("symbols", " ")));

                result.Doc.Add(new XElement("pagecut"));

                receiptPrinter.Print(result);
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage(Language.SummaryReportNotificationOrdersNotFound, this.PaymentSystemKey, new TimeSpan(0, 0, 5));
            }
        }

        /// <summary>
        /// Prints every stored order of the shift as a detailed receipt in bill-time order, then
        /// the same sales, refunds and total block as the per-room report.
        /// </summary>
        private void CaterBookDetailedReportToOrders(IReceiptPrinter receiptPrinter, Shifts shift, bool pageCutting = false)
        {
            // This OrderId ordering serves only the emptiness test and the totals; the receipts
            // are printed in a separate bill-time ordering.
            var result = shift.Orders.OrderBy(ord => ord.OrderId);

            if (result.Any())
            {

                ReceiptSlip report = new ReceiptSlip
                {
                    Doc = new XElement("doc",
                        new XElement("line", new XAttribute("symbols", "=")),
                        new XElement("center", string.Format(Language.DetailedReportChequeTitle, this.PaymentSystemKey)),
                        new XElement("line", new XAttribute("symbols", "=")),

                        new XElement("pair",
                            new XAttribute("left", Language.ReportChequeDate),
                            new XAttribute("right", $"{shift.Opened.GetValueOrDefault().Date.ToString("dd/MM/yyyy")}"),
                            new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeTerminal),
                           new XAttribute("right", $"{shift.PointOfSale}"),
                           new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeShift),
                           new XAttribute("right", $"{shift.Id.ToString("000000")}"),
                           new XAttribute("fit", "right")),

                        new XElement("line", new XAttribute("symbols", " ")))
                };

                foreach (var ord in shift.Orders.OrderBy(dt => dt.BillTime))
                {
                   report.Doc.Add(CaterBookDetailedReport(ord));
                }

                report.Doc.Add(new XElement("line", new XAttribute("symbols", " ")));
                report.Doc.Add(new XElement("line", new XAttribute("symbols", "=")));

                var actOperation = result.Where(st => st.State.Equals((int)EnumOrderState.Sale) || st.State.Equals((int)EnumOrderState.SaleRefund)).Sum(s => s.ResultSum);
                var reOperation = result.Where(st => st.State.Equals((int)EnumOrderState.Refund)).Sum(s => s.ResultSum);
                var Total = (actOperation ?? 0) - (reOperation ?? 0);

                report.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportTotalSales),
                            new XAttribute("right", actOperation),
                            new XAttribute("fit", "right")));

                report.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportTotalRefunds),
                            new XAttribute("right", reOperation),
                            new XAttribute("fit", "right")));

                report.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.DetailedReportFullTotal),
                            new XAttribute("right", Total),
                            new XAttribute("fit", "right")));

                report.Doc.Add(new XElement("line", new XAttribute("symbols", "=")));
                report.Doc.Add(new XElement("line", new XAttribute("symbols", " ")));

                report.Doc.Add(new XElement("pagecut"));

                receiptPrinter.Print(report);
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage(Language.SummaryReportNotificationOrdersNotFound, this.PaymentSystemKey, new TimeSpan(0, 0, 5));
            }
        }

        /// <summary>
        /// Summary for one shift covering only State Sale orders, with one summed line per booking
        /// and room and then the grand total. A refunded sale is marked SaleRefund, so it drops out
        /// of this report.
        /// </summary>
        private void CaterBookSummaryReport(IReceiptPrinter receiptPrinter, Shifts shift)
        {
            var result = shift.Orders.OrderBy(ord => ord.OrderId).Where(state => state.State.Equals((int)EnumOrderState.Sale));

            if (result.Any())
            {
                ReceiptSlip summary = new ReceiptSlip
                {
                    Doc = new XElement("doc",
                        new XElement("line", new XAttribute("symbols", "=")),
                        new XElement("center", String.Format(Language.SummaryReportChequeTitle, PaymentSystemKey)),
                        new XElement("line", new XAttribute("symbols", "=")),

                        new XElement("pair",
                                new XAttribute("left", Language.ReportChequeDate),
                                new XAttribute("right", $"{shift.Opened.GetValueOrDefault().Date.ToString("dd/MM/yyyy")}"),
                                new XAttribute("fit", "right")),

                        new XElement("pair",
                            new XAttribute("left", Language.ReportChequeTerminal),
                            new XAttribute("right", $"{shift.PointOfSale}"),
                            new XAttribute("fit", "right")),

                        new XElement("pair",
                           new XAttribute("left", Language.ReportChequeShift),
                           new XAttribute("right", $"{shift.Id.ToString("000000")}"),
                           new XAttribute("fit", "right")),

                        new XElement("line", new XAttribute("symbols", " ")),
                        new XElement("line"),

                        new XElement("pair",
                            new XAttribute("left", Language.SummaryReportChequeRoomAndBooking),
                            new XAttribute("right", Language.SummaryReportChequeRoomTotal),
                            new XAttribute("fit", "right")),

                        new XElement("line"))
                };

                // Grouping by booking and room gives one line per pair, printed as the room
                // followed by the booking in brackets.
                var ordersReport = from orders in result group orders by new {  orders.BookingId, orders.RoomID };

                var overResult = from ord in ordersReport
                                select new { Booking = ord.Key.BookingId , Room = ord.Key.RoomID,  Sum = ord.Sum(p => p.ResultSum) };

                overResult.ToList().ForEach(oRes => summary.Doc.Add(new XElement("pair",
                            new XAttribute("left", $"{oRes.Room}  ({oRes.Booking})"),
                            new XAttribute("right", oRes.Sum),
                            new XAttribute("fit", "right"))));

                summary.Doc.Add(new XElement("line"));

                // The grand total is the sum of the group sums; GetValueOrDefault turns a null sum
                // into zero.
                summary.Doc.Add(new XElement("pair",
                            new XAttribute("left", Language.ReportChequeTotal),
                   new XAttribute("right", overResult.Sum(p => p.Sum).GetValueOrDefault(decimal.Zero)),
                            new XAttribute("fit", "right")));

                summary.Doc.Add(new XElement("pagecut"));

                receiptPrinter.Print(summary);
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage(Language.SummaryReportNotificationOrdersNotFound, this.PaymentSystemKey, new TimeSpan(0, 0, 5));
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Checks the room against the service and posts negated lines for every item of the
            // current order. It then records a Refund copy of the stored sale in the open shift
            // and marks the original SaleRefund.
            PluginContext.Log.Info($"Return payment operation sum: {sum}");

            CloudHookEPOSAPIResponse.rootItem roomDetail = null;
            // The room comes from the payment context first, and failing that from the stored sale
            // row. That rebuilt record has no guest fields. With neither source the refund is
            // refused.
            roomDetail = context.GetCustomData<CloudHookEPOSAPIResponse.rootItem>();

            if (roomDetail == null)
            {
                // ToString on a Guid? without a value gives an empty string, which matches no
                // stored id.
                var resultRules = cbpContext.Orders.FirstOrDefault(ord => ord.OrderId.Equals(orderId.ToString()));
                if (resultRules != null)
                {
                    roomDetail = new CloudHookEPOSAPIResponse.rootItem();
                    roomDetail.Arrival = resultRules.Arrival;
                    roomDetail.BookingID = resultRules.BookingId;
                    roomDetail.Departure = resultRules.Departure;
                    roomDetail.PropertyID = resultRules.PropertyId;
                    roomDetail.RoomID = resultRules.RoomID;
                }
                else
                {
                    throw new PaymentActionFailedException(Language.SendMsgDetailsNotFoundForRefund);
                }
            }
            PluginContext.Log.Info("Got all data from DB about order.");

            // A sendrooms query for the stored room checks that the booking is still on that room
            // before any line is posted.
            CloudHookEPOSAPIRequest.root oRequest = new CloudHookEPOSAPIRequest.root
            {
                provider = PluginHelpers.IsolatedSettings.Provider,
                pass = PluginHelpers.IsolatedSettings.Pass,
                propertyID = PluginHelpers.IsolatedSettings.PropertyID,
                type = "sendrooms",
                code = new CloudHookEPOSAPIRequest.rootCode(),
            };
            oRequest.code.roomid = roomDetail.RoomID;

            #region Check GuestName and BookingId
            CloudHookEPOSAPIResponse.root resultGuestName = null;
            try
            {
                resultGuestName = oRequest.ObjectToXml().RequestXml();
                PluginContext.Log.Info("Got info about room.");
            }
            catch (Exception)
            {
                PluginContext.Log.Error(Language.ErrorRefundWithGuest);
                throw new PaymentActionFailedException(Language.ErrorRefundWithGuest);
            }

            // The first returned item must match room, booking and property exactly. A room now
            // held under another booking fails with ErrorRefundInBookingId.
            if (resultGuestName == null || (resultGuestName != null && (!resultGuestName.item[0].RoomID.Equals(roomDetail.RoomID) || !resultGuestName.item[0].BookingID.Equals(roomDetail.BookingID) || !resultGuestName.item[0].PropertyID.Equals(roomDetail.PropertyID))))
            {
                PluginContext.Log.Error(Language.ErrorRefundInBookingId);
                throw new PaymentActionFailedException(Language.ErrorRefundInBookingId);
            }
            #endregion

            // Начинаю создавать запрос на серв.
            oRequest = new CloudHookEPOSAPIRequest.root
            {
                provider = PluginHelpers.IsolatedSettings.Provider,
                pass = PluginHelpers.IsolatedSettings.Pass,
                type = "posttransactions",
            };

            // Для отправки в запсроса на возврат.
            var posttransactionsupdateorder = PluginContext.Operations.TryGetOrderById(orderId.Value);

            // The host order supplies the items to reverse. A missing order or payment type stops
            // the refund before anything is sent.
            if (posttransactionsupdateorder == null)
            {
                throw new PaymentActionFailedException(Language.ErrorOrderNotFound);
            }

            // The payment type is only checked to exist; nothing else is read from it.
            var posttransactionupdatepayment = PluginContext.Operations.TryGetPaymentTypeById(paymentTypeId);

            if (posttransactionupdatepayment == null)
            {
                throw new PaymentActionFailedException(Language.ErrorPaymentSystemNotFound);
            }

            PluginContext.Log.Info("Ready to create refund transaction list.");
            #region Start aftebuild refund transation

            try
            {
                PluginContext.Log.Info($"|- REFUND OPERATION SUM: {posttransactionsupdateorder.ResultSum}");

                List<CloudHookEPOSAPIRequest.rootCodeTransaction> transactionList = new List<CloudHookEPOSAPIRequest.rootCodeTransaction>();

                #region Start foreach for goods
                foreach (IOrderRootItem item in posttransactionsupdateorder.Items)
                {
                    // Deleted items are skipped for both item kinds, as in Pay.
                    if (item.Deleted) continue;
                    if (item is IOrderProductItem)
                    {
                        IOrderProductItem orderItem = item as IOrderProductItem;
                        PluginContext.Log.Info($"|- IOrderProductItem");
                        PluginContext.Log.Info($"|- Product name: {orderItem.Product.Name} / {orderItem.Amount} / {orderItem.ResultSum}");

                        #region Prepare good
                        // Refund lines mirror the sale lines, with SaleType Refund and a negated
                        // value: a ResultSum of 8.50 gives value -850.
                        CloudHookEPOSAPIRequest.rootCodeTransaction transactionGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
                        {
                            PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                            BookingID = roomDetail.BookingID,

                            value = -(Int32)(100 * orderItem.ResultSum),
                            quantity = 1,
                            Department = "EPOS Sale",
                            description = $"{orderItem.Product.Name}, {orderItem.Amount} {orderItem.Product.MeasuringUnitName}",
                            RoomID = roomDetail.RoomID,

                            VATSpecified = true,
                            VAT = (Int32)(orderItem.TaxPercent).GetValueOrDefault(decimal.Zero),

                            TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                            TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                            SaleType = "Refund",
                        };
                        #endregion

                        #region Check disount info (useless)
                        if (orderItem.Cost != orderItem.ResultSum)
                        {
                            transactionGood.DiscountSpecified = true;
                            // The discount is negated as well. Cost 10.00 and ResultSum 8.50 give
                            // Discount -150, while the description still reads , disc. 1.50.
                            transactionGood.Discount = -(Int32)(100 * (orderItem.Cost - orderItem.ResultSum));

                            decimal discountSum = orderItem.Cost - orderItem.ResultSum;
                            if (discountSum > 0) transactionGood.description += $", disc. {Math.Abs(discountSum)}";
                            if (discountSum < 0) transactionGood.description += $", surch. {Math.Abs(discountSum)}";
                            PluginContext.Log.Info($"|- Good has {(discountSum > 0 ? "discount" : "surcharge")} {Math.Abs(discountSum)}.");
                        }
                        #endregion

                        #region add good to transactions list
                        transactionList.Add(transactionGood);
                        PluginContext.Log.Info($"|- Good has been added to transaction list.");
                        #endregion

                        #region Add good's modifier to transactions
                        if (orderItem.AssignedModifiers != null && orderItem.AssignedModifiers.Count > 0)
                        {
                            PluginContext.Log.Info($"|-- Total modifiers to good found(s) : {orderItem.AssignedModifiers.Count} ");
                            foreach (IOrderModifierItem itemModif in orderItem.AssignedModifiers)
                            {
                                if (!itemModif.Deleted)
                                {
                                    // The product name is passed so that the modifier line reads
                                    // product - modifier, as in Pay.
                                    ReturnPaymentProductModifiers(roomDetail.RoomID, roomDetail.BookingID, orderItem.Product.Name, itemModif, ref transactionList);

                                    PluginContext.Log.Info($"|--- Found and added modifiers to good . {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum}");
                                }
                            }
                        }
                        PluginContext.Log.Info("|- Good refund operation completed.");
                        #endregion
                    }
                    else if (item is IOrderCompoundItem)
                    {
                        PluginContext.Log.Info($"|- IOrderCompoundItem");
                        var orderItemCompound = item as IOrderCompoundItem;

                        #region Intitialize and calculate Amount
                        string mainProduct = String.Empty;
                        // Same component quantity rule as in Pay: 1 when both components exist,
                        // 0.500 otherwise.
                        decimal amountCalculate = 1;
                        if (orderItemCompound.PrimaryComponent == null || orderItemCompound.SecondaryComponent == null)
                        { amountCalculate = 0.500m; }
                        #endregion


                        #region Add primary component of compond and component of bundle
                        if (orderItemCompound.PrimaryComponent != null)
                        {
                            PluginContext.Log.Info($"|- Found primary component. {orderItemCompound.PrimaryComponent.Product.Name} / {orderItemCompound.PrimaryComponent.ResultSum}");
                            CloudHookEPOSAPIRequest.rootCodeTransaction transactionCompoundGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
                            {
                                PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                                BookingID = roomDetail.BookingID,

                                value = -(Int32)(100 * orderItemCompound.PrimaryComponent.ResultSum),
                                quantity = 1,
                                Department = "EPOS Sale",
                                description = $"{orderItemCompound.PrimaryComponent.Product.Name}, {amountCalculate} {orderItemCompound.PrimaryComponent.Product.MeasuringUnitName}",
                                RoomID = roomDetail.RoomID,

                                VATSpecified = true,
                                VAT = (Int32)(orderItemCompound.PrimaryComponent.TaxPercent).GetValueOrDefault(decimal.Zero),

                                TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                                SaleType = "Refund",
                            };
                            // mainProduct names the compound in modifier descriptions: the primary
                            // name, or the secondary name when there is no primary.
                            mainProduct = orderItemCompound.PrimaryComponent.Product.Name;
                            if (orderItemCompound.PrimaryComponent.Cost != orderItemCompound.PrimaryComponent.ResultSum)
                            {
                                transactionCompoundGood.DiscountSpecified = true;
                                transactionCompoundGood.Discount = -(Int32)(100 * (orderItemCompound.PrimaryComponent.Cost - orderItemCompound.PrimaryComponent.ResultSum));

                                decimal discountSum = orderItemCompound.PrimaryComponent.Cost - orderItemCompound.PrimaryComponent.ResultSum;
                                if (discountSum > 0 ) transactionCompoundGood.description += $" , disc. {Math.Abs(discountSum)}";
                                if (discountSum < 0 ) transactionCompoundGood.description += $" , surch. {Math.Abs(discountSum)}";
                                PluginContext.Log.Info($"|- Primary component has {(discountSum > 0 ? "discount" : "surcharge")} {Math.Abs(discountSum)}.");
                            }
                            transactionList.Add(transactionCompoundGood);
                            PluginContext.Log.Info($"|- Primary component has been added to transaction list.");

                            if (orderItemCompound.PrimaryComponent.Modifiers != null && orderItemCompound.PrimaryComponent.Modifiers.Count > 0)
                            {
                                PluginContext.Log.Info($"|-- Total modifiers to primary component found(s) : {orderItemCompound.PrimaryComponent.Modifiers.Count} ");
                                foreach (IOrderModifierItem itemModif in orderItemCompound.PrimaryComponent.Modifiers)
                                {
                                    if (!itemModif.Deleted)
                                    {
                                        ReturnPaymentProductModifiers(roomDetail.RoomID, roomDetail.BookingID, mainProduct, itemModif, ref transactionList);
                                        PluginContext.Log.Info($"|--- Found and added modifiers to primary component. {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum}");
                                    }
                                }
                                PluginContext.Log.Info("|-- Total modifiers to primary component operation completed.");
                            }

                            PluginContext.Log.Info("|- Primary component operation completed.");
                        }
                        #endregion

                        #region Add secondary compoment of compond
                        if (orderItemCompound.SecondaryComponent != null)
                        {
                            PluginContext.Log.Info($"|- Found primary component. {orderItemCompound.SecondaryComponent.Product.Name} / {orderItemCompound.SecondaryComponent.ResultSum}");
                            CloudHookEPOSAPIRequest.rootCodeTransaction transactionCompoundGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
                            {
                                PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                                BookingID = roomDetail.BookingID,

                                value = -(Int32)(100 * orderItemCompound.SecondaryComponent.ResultSum),
                                quantity = 1,
                                Department = "EPOS Sale",
                                description = $"{orderItemCompound.SecondaryComponent.Product.Name}, {amountCalculate} {orderItemCompound.SecondaryComponent.Product.MeasuringUnitName}",
                                RoomID = roomDetail.RoomID,

                                VATSpecified = true,
                                VAT = (Int32)(orderItemCompound.SecondaryComponent.TaxPercent).GetValueOrDefault(decimal.Zero),

                                TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                                TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                                SaleType = "Refund",
                            };
                            if (orderItemCompound.PrimaryComponent == null)
                            {
                                mainProduct = orderItemCompound.SecondaryComponent.Product.Name;
                            }
                            if (orderItemCompound.SecondaryComponent.Cost != orderItemCompound.SecondaryComponent.ResultSum)
                            {
                                transactionCompoundGood.DiscountSpecified = true;
                                transactionCompoundGood.Discount = -(Int32)(100 * (orderItemCompound.SecondaryComponent.Cost - orderItemCompound.SecondaryComponent.ResultSum));

                                decimal discountSum = orderItemCompound.SecondaryComponent.Cost - orderItemCompound.SecondaryComponent.ResultSum;
                                if (discountSum > 0) transactionCompoundGood.description += $" , disc. {Math.Abs(discountSum)}";
                                if (discountSum < 0) transactionCompoundGood.description += $" , surch. {Math.Abs(discountSum)}";
                                PluginContext.Log.Info($"|- Secondary component has {(discountSum > 0 ? "discount" : "surcharge")} {Math.Abs(discountSum)}.");
                            }
                            transactionList.Add(transactionCompoundGood);
                            PluginContext.Log.Info($"|- Secondary component has been added to transaction list.");

                            if (orderItemCompound.SecondaryComponent.Modifiers != null && orderItemCompound.SecondaryComponent.Modifiers.Count > 0)
                            {
                                PluginContext.Log.Info($"|-- Total modifiers to secondary component found(s) : {orderItemCompound.SecondaryComponent.Modifiers.Count} ");
                                foreach (IOrderModifierItem itemModif in orderItemCompound.SecondaryComponent.Modifiers)
                                {
                                    if (!itemModif.Deleted)
                                    {
                                        // Secondary modifiers are labelled with the secondary
                                        // name, whereas Pay labels them with the primary row's
                                        // name when a primary exists.
                                        ReturnPaymentProductModifiers(roomDetail.RoomID, roomDetail.BookingID, orderItemCompound.SecondaryComponent.Product.Name, itemModif, ref transactionList);
                                        PluginContext.Log.Info($"|--- Found and added modifiers to secondary component. {itemModif.Product.Name} / {itemModif.Amount} / {itemModif.ResultSum}");
                                    }
                                }
                                PluginContext.Log.Info("|-- Total modifiers to secondary component operation completed.");
                            }
                            PluginContext.Log.Info("|- Secondary component operation completed.");
                        }
                        #endregion

                        #region  Add common modifiers list to compound
                        if (orderItemCompound.CommonModifiers != null && orderItemCompound.CommonModifiers.Count > 0)
                        {
                            PluginContext.Log.Info($"|- Total common modifiers to goods found(s) : {orderItemCompound.CommonModifiers.Count} ");
                            foreach (IOrderModifierItem itemModif in orderItemCompound.CommonModifiers)
                            {
                                if (!itemModif.Deleted)
                                {
                                    // Common modifiers use mainProduct, the same name that Pay's
                                    // descriptions use for them.
                                    ReturnPaymentProductModifiers(roomDetail.RoomID, roomDetail.BookingID, mainProduct, itemModif, ref transactionList);
                                    PluginContext.Log.Info("|--- Found and added common modifiers to primary component . " + itemModif.Product.Name + " ");
                                }
                            }
                        }
                        #endregion
                    }
                }
                #endregion


                #region Add transaction to oRequest
                oRequest.code = new CloudHookEPOSAPIRequest.rootCode()
                {
                    transaction = transactionList,
                };
                #endregion
            }
            catch (Exception e1)
            {
                WriteLog(e1, 0);
                PluginContext.Log.Error("Operations to preparing data before send failed. Payment operation can't be completed.");
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin);
            }

            #region Send request to server
            try
            {
                // Same send as in Pay. A refused or failed post stops the refund before the
                // database is touched.
                oRequest.ObjectToXml().RequestXml();
            }
            catch (Exception e1)
            {
                WriteLog(e1, 0);
                PluginContext.Log.Error("response :: " + Language.ErrorParsing);
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin);
            }
            #endregion


            #region Check Redice Rule if order it wasn't previous
            try
            {
                Orders orderDBUpdate = cbpContext.Orders.FirstOrDefault(ord => ord.OrderId.Equals(posttransactionsupdateorder.Id));

                // The Refund copy is made only when a stored row was found and the host order was
                // not prepaid; otherwise the refund succeeds without any database change.
                if (orderDBUpdate != null && !posttransactionsupdateorder.WasPrepaid)
                {
                    // Products, modifiers and discounts are copied field by field into new
                    // entities, so the original rows stay attached to the sale.
                    EntitySet<Products> productL = new EntitySet<Products>();
                    foreach (var product in orderDBUpdate.Products)
                    {
                        Products productCopy = new Products()
                        {
                            DiscountSum = product.DiscountSum,
                            ItemCost = product.ItemCost,
                            ItemName = product.ItemName,
                            ItemPrice = product.ItemPrice,
                            ItemQuantity = product.ItemQuantity,
                            ItemMeasuring = product.ItemMeasuring,
                            ItemResultSum = product.ItemResultSum,
                            Kitchen = product.Kitchen,
                            VAT = product.VAT,
                        };


                        if (product.ProductModifiers != null && product.ProductModifiers.Count > 0)
                        {
                            foreach (var mod in product.ProductModifiers)
                            {
                                ProductModifiers modCopy = new ProductModifiers()
                                {
                                    DiscountSum = mod.DiscountSum,
                                    Kitchen = mod.Kitchen,
                                    ModCost = mod.ModCost,
                                    ModName = mod.ModName,
                                    ModId = mod.ModId,
                                    ModPrice = mod.ModPrice,
                                    ModMeasuring = mod.ModMeasuring,
                                    ModQuantity = mod.ModQuantity,
                                    ModResultSum = mod.ModResultSum,
                                    VAT = mod.VAT,
                                };
                                productCopy.ProductModifiers.Add(modCopy);
                            }
                        }

                        productL.Add(productCopy);
                    }

                    EntitySet<OrdersDiscount> orderDiscountL = new EntitySet<OrdersDiscount>();
                    foreach (var discount in orderDBUpdate.OrdersDiscount)
                    {
                        orderDiscountL.Add(new OrdersDiscount
                        {
                            DiscountName = discount.DiscountName,
                            DiscountSum = discount.DiscountSum
                        });
                    }

                    // The copy keeps the sale's positive sums and its OrderId, so the same order
                    // id ends up with two rows: the sale, marked SaleRefund, and this Refund row.
                    Orders newOrder = new Orders
                    {
                        Arrival = orderDBUpdate.Arrival,
                        BillTime = orderDBUpdate.BillTime,
                        BookingId = orderDBUpdate.BookingId,
                        Departure = orderDBUpdate.Departure,
                        FullSum = orderDBUpdate.FullSum,
                        OpenTime = orderDBUpdate.OpenTime,
                        OrderId = orderDBUpdate.OrderId,
                        OrderNumber = orderDBUpdate.OrderNumber,
                        OrdersDiscount = orderDiscountL,
                        PropertyId = orderDBUpdate.PropertyId,
                        ResultSum = orderDBUpdate.ResultSum,
                        RoomID = orderDBUpdate.RoomID,

                        State = (int)EnumOrderState.Refund,
                        Products = productL
                    };

                    // The copy joins the currently open shift, which may differ from the sale's
                    // shift, and is saved before it is read back below.
                    GetOpenShiftDB().Orders.Add(newOrder);
                    cbpContext.SubmitChanges();

                    // Reads back the newest row with this order id by descending Id, which is the
                    // copy just saved; its OrderId then matches the storno row's OldOrderId.
                    newOrder = cbpContext.Orders.OrderByDescending(id => id.Id).FirstOrDefault(ord => ord.OrderId.Equals(posttransactionsupdateorder.Id));

                    // Marking the original SaleRefund removes it from the summary report, which
                    // lists only Sale, while the detailed reports still count it as a sale.
                    orderDBUpdate.State = (int)EnumOrderState.SaleRefund;

                    // The pending storno row for this order gets its NewOrderId filled, so it no
                    // longer counts as pending for CollectData, menu item 3 or session opening.
                    RefundOrders orderRefDB = cbpContext.RefundOrders.FirstOrDefault(oldO => oldO.OldOrderId.Equals(newOrder.OrderId));
                    if (orderRefDB != null)
                    {
                        orderRefDB.NewOrderId = orderId.ToString();
                    }
                    // One SubmitChanges writes both the state change and the storno link.
                    cbpContext.SubmitChanges();

                    if (DebugLevel > 2) PluginContext.Log.Info($"To order {posttransactionsupdateorder.Id} state has been changed to {EnumOrderState.Refund.GetDescription()}");
                }
            }
            catch (Exception)
            {
                PluginContext.Log.Error("Data can't be wrote to DB");
                throw new PaymentActionFailedException(Language.ErrorFatalInPlugin);
            }
            #endregion
            #endregion

        }

        private void ReturnPaymentProductModifiers(string roomId, string bookingId, string productName, IOrderModifierItem itemModif, ref List<CloudHookEPOSAPIRequest.rootCodeTransaction> transactionList)
        {

            // Refund counterpart of PayProductModifiers: it builds the same line with negated
            // value and discount, but no local row, since ReturnPayment copies the stored rows
            // instead.
            CloudHookEPOSAPIRequest.rootCodeTransaction transactionModifierGood = new CloudHookEPOSAPIRequest.rootCodeTransaction
            {
                PropertyID = PluginHelpers.IsolatedSettings.PropertyID,
                BookingID = bookingId,
                value = -(Int32)(100 * itemModif.ResultSum),
                quantity = 1,
                Department = "EPOS Sale",
                description = $"{productName} - {itemModif.Product.Name}, {itemModif.Amount} {itemModif.Product.MeasuringUnitName}",
                RoomID = roomId,

                VATSpecified = true,
                VAT = (Int32)(itemModif.TaxPercent).GetValueOrDefault(decimal.Zero),

                TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"),
                TransactionTime = DateTime.Now.ToString("HH:mm:ss"),

                SaleType = "Refund",
            };

            if (itemModif.Cost != itemModif.ResultSum)
            {
                transactionModifierGood.DiscountSpecified = true;
                transactionModifierGood.Discount = -(Int32)(100 * (itemModif.Cost - itemModif.ResultSum));

                decimal discountSum = itemModif.Cost - itemModif.ResultSum;
                if (discountSum > 0) transactionModifierGood.description += $" , disc. {Math.Abs(discountSum)}";
                if (discountSum < 0) transactionModifierGood.description += $" , surch. {Math.Abs(discountSum)}";
                PluginContext.Log.Info($"|--- Modifier has {(discountSum > 0 ? "discount" : "surcharge")} {Math.Abs(discountSum)}.");
            }

            transactionList.Add(transactionModifierGood);
            PluginContext.Log.Info($"|- Product modifier has been added to transaction list.");
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // A refund without an order is always refused with the closed-shift message.
            PluginContext.Log.Error(PaymentSystemName + " " + Language.ErrorPluginNotWorkWithClosedShifts);
            throw new PaymentActionFailedException("\n" + PaymentSystemName + " : " + Language.ErrorPluginNotWorkWithClosedShifts);
        }

        private void CloseShiftDB()
        {
            // Обновим состояние текущей смены.
            Shifts shiftsDB = GetOpenShiftDB();
            // Stamps the open shift with the current time. If no shift was open, GetOpenShiftDB
            // has just created one, which is then closed at once. A save failure is rethrown as
            // CafeSessionException for the host.
            try
            {
                shiftsDB.Closed = DateTime.Now;
                cbpContext.SubmitChanges();
                return;
            }
            catch (Exception e)
            {
                throw new CafeSessionException(e.Message);
            }
        }

        /// <summary>
        /// Exclusive file mode keeps other processes from opening the database file while this
        /// context holds it.
        /// </summary>
        public void CreateDB()
        {
            var accessMode = "Exclusive";
            string dbFilePath;
            // The host's data path first goes through EnsureStoragePath, so a 32-bit process on
            // 64-bit Windows gets the SysWOW64 form of a system32 path.
            var userTempFolder = EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath());
            dbFilePath = Path.Combine(userTempFolder, dbName);
            PluginContext.Log.Info("Database path : " + dbFilePath);

            var connectionString = $"Data Source=\"{dbFilePath}\";File Mode={accessMode};Persist Security Info=False;";
            // The database is created empty on the first run; an existing file is reused as it is.
            cbpContext = CaterBookDBContext.GetInstance(connectionString);

            try
            {

                // Any failure while checking for or creating the database is rethrown as
                // CannotCreateEntityException, which leaves the constructor.
                if (!cbpContext.DatabaseExists())
                {
                    cbpContext.CreateDatabase();
                    cbpContext.SubmitChanges();
                    if (DebugLevel > 1) PluginContext.Log.Info("Database v.013 not found and created successful.");
                }

                PluginContext.Log.Info("Database found. Connection successful.");
            }
            catch (Exception e)
            {
                throw new CannotCreateEntityException(e.Message);
            }
        }

        private string EnsureStoragePath(string storagePath)
        {
            // Only a 32-bit process on a 64-bit operating system gets its path rewritten; in every
            // other case the path is returned as given.
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return storagePath;
            }

            // Splits the path on the separator and swaps any system32 segment, in any letter case,
            // for SysWOW64. A path without a system32 or SysWOW64 segment is returned unchanged.
            var folders = storagePath.Split(Path.DirectorySeparatorChar).
                Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();
            if (!folders.Contains("SysWOW64"))
            {
                return storagePath;
            }

            var realPath = string.Empty;
            var doneFirstFolder = true;
            foreach (var folder in folders)
            {
                // The first segment is a drive such as C:, which has no separator after the split.
                // Inserting one at index 2 gives C:\, so Path.Combine builds a rooted path:
                // C:\Windows\system32\x grows as C:\, C:\Windows, C:\Windows\SysWOW64,
                // C:\Windows\SysWOW64\x.
                realPath = Path.Combine(realPath, doneFirstFolder ? folder.Insert(2, Path.DirectorySeparatorChar.ToString()) : folder);

                if (doneFirstFolder)
                {
                    doneFirstFolder = false;
                }

                // Each missing level is created, so the returned folder exists when CreateDB opens
                // the file inside it.
                if (Directory.Exists(realPath)) continue;
                PluginContext.Log.InfoFormat("Creating '{0}'", realPath);
                Directory.CreateDirectory(realPath);
            }
            // The result joins the rewritten segments rather than realPath, which puts the drive
            // back as C: followed by a single separator.
            return string.Join(Path.DirectorySeparatorChar.ToString(), folders);
        }

        private Shifts GetOpenShiftDB()
        {
            // The open shift is the newest row without a Closed time. If none exists, one is
            // inserted with Opened set to now and saved, and the recursive call then finds it. A
            // failed save throws instead of recursing again.
            Shifts openShift = cbpContext.Shifts.OrderByDescending(i => i.Id).FirstOrDefault(sh => sh.Closed.Equals(null));
            if (openShift == null)
            {
                cbpContext.Shifts.InsertOnSubmit(new Shifts
                {
                    Opened = DateTime.Now
                });
                cbpContext.SubmitChanges();

                return GetOpenShiftDB();
            } else return openShift;
        }

        /// <summary>
        /// Печать счета
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            // Returns an empty BillCheque for every order.
            return new BillCheque();
        }

        private void CafeSessionClosing(IReceiptPrinter printer)
        {
            // The host orders are taken here, before the summary prints, and are used only for the
            // status counts logged below.
            var OperationList = PluginContext.Operations.GetOrders();
            PluginContext.Log.Info("Session closing...");
            // Must run before CloseShiftDB; afterwards GetOpenShiftDB would create a new, empty
            // shift instead of returning this one.
            CaterBookSummaryReport(printer, GetOpenShiftDB());
            PluginContext.Log.InfoFormat("Total operation : {0} ",OperationList.Count);
            PluginContext.Log.InfoFormat("New operation : {0} ", OperationList.Where(i => i.Status.Equals(OrderStatus.New)).Count());
            PluginContext.Log.InfoFormat("Bill operation : {0} ", OperationList.Where(i => i.Status.Equals(OrderStatus.Bill)).Count());
            PluginContext.Log.InfoFormat("Closed operation : {0} ", OperationList.Where(i => i.Status.Equals(OrderStatus.Closed)).Count());
            PluginContext.Log.InfoFormat("Deleted operation : {0} ", OperationList.Where(i => i.Status.Equals(OrderStatus.Deleted)).Count());

            CloseShiftDB();
            // Logged at level 3, so the full order list is serialized only when DebugLevel is 4 or
            // more.
            WriteLog(PluginContext.Operations.GetOrders(), 3);
            PluginContext.Log.Info("Session closed...");
        }

        private void CafeSessionOpening(IReceiptPrinter printer)
        {
            PluginContext.Log.Info("Shifts is opening....");

            PluginContext.Log.Info("Find old shifts..");
            // Deletes closed shifts whose Closed time is at or before midnight MaxStoredDaysToDB
            // days ago. With the default 3, opening on day 10 removes shifts closed on day 6 or
            // earlier and keeps those closed later in day 7.
            var resultDelOldShifts = cbpContext.Shifts.Where(sid => !sid.Closed.Equals(null) && sid.Closed <= DateTime.Now.AddDays(-MaxStoredDaysToDB).Date);
            if (resultDelOldShifts.Any())
            {
                cbpContext.Shifts.DeleteAllOnSubmit(resultDelOldShifts);
                cbpContext.SubmitChanges();
                PluginContext.Log.Info($"Founded and deleted {resultDelOldShifts.Count()} shifts oldest than {MaxStoredDaysToDB} day(s).");
            }
            else
                PluginContext.Log.Info($"Shifts oldest than {MaxStoredDaysToDB} day(s) not found.");

            // Refund rows are pruned with the same cutoff, applied to CreatedDate.
            var resultDelOldRefunds = cbpContext.RefundOrders.Where(ro => ro.CreatedDate <= DateTime.Now.AddDays(-MaxStoredDaysToDB).Date);
            if (resultDelOldRefunds.Any())
            {
                cbpContext.RefundOrders.DeleteAllOnSubmit(resultDelOldRefunds);
                cbpContext.SubmitChanges();
                PluginContext.Log.Info($"Founded and deleted {resultDelOldRefunds.Count()} refund orders oldest than {MaxStoredDaysToDB} day(s).");
            }
            else
                PluginContext.Log.Info($"Refund orders oldest than {MaxStoredDaysToDB} day(s) not found.");

            // Every storno row still without a NewOrderId is then dropped, so pending storno rows
            // do not outlast a session change; oldOrder in memory is not cleared here.
            var resultOrdersWithoutNewOrderId = cbpContext.RefundOrders.Where(ro => ro.NewOrderId.Equals(null));

            if (resultOrdersWithoutNewOrderId.Any())
            {
                cbpContext.RefundOrders.DeleteAllOnSubmit(resultOrdersWithoutNewOrderId);
                cbpContext.SubmitChanges();
            }
            PluginContext.Log.Info("Deleted all non-closing refund orders.");



            // Найдём или создадим смену.
            GetOpenShiftDB();

            PluginContext.Log.Info("Shifts is opened.");
        }

        private CashCheque CashChequePrinting(Guid orderId)
        {

            // Finds the first payment with external additional data and turns its CustomData XML
            // back into a room; a line with room id and guest name is then printed before the
            // cheque. If the XML gives no room, or the order has no such payment, the returned
            // CashCheque adds nothing.
            if (PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(i => i.AdditionalData is ExternalPaymentItemAdditionalData)?.AdditionalData is ExternalPaymentItemAdditionalData customData)
            {
                var room = customData.CustomData.XmlToObject<CloudHookEPOSAPIResponse.rootItem>();

                CashCheque cheque = new CashCheque
                {
                    BeforeCheque = room == null ? null : new XElement("pair",
                new XAttribute("left", $"{Language.DetailedReportChequeRoomID} {room.RoomID}"),
                   new XAttribute("right", $"{Language.DetailedReportChequeGuest} {room.GuestName}"),
                   new XAttribute("fit", "right"))
                };

                return cheque;
            }
            else
            {
                return new CashCheque();
            }
        }

        private void OrderStorning(IOrder order)
        {
            // проверка что это моя операция
            if(order.Payments.Count(sed => sed.Type.Name.Equals(PaymentSystemName)) == 0)
            {
                return;
            }

            if (DebugLevel > 2) PluginContext.Log.Info("Check that it's my operation.");
            // Keeps at most one storno pending: older pending rows are deleted before this order's
            // row is inserted, so CollectData finds only the latest.
            var resultNonClosingRefund = cbpContext.RefundOrders.Where(ro => ro.NewOrderId.Equals(null));
            if (resultNonClosingRefund.Any())
            {
                cbpContext.RefundOrders.DeleteAllOnSubmit(resultNonClosingRefund);
                cbpContext.SubmitChanges();
            }

            // The row starts with NewOrderId null; ReturnPayment fills it when it records the
            // refund.
            cbpContext.RefundOrders.InsertOnSubmit(new RefundOrders
            {
                CreatedDate = DateTime.Now,
                OldOrderId = order.Id.ToString()
            });
            cbpContext.SubmitChanges();

            // oldOrder is set only when the first external payment carries CustomData; the next
            // CollectData then reuses the room stored in it.
            if ((order.Payments.FirstOrDefault(i => i.AdditionalData is ExternalPaymentItemAdditionalData)?.AdditionalData as ExternalPaymentItemAdditionalData).CustomData != null)
            {
                if (DebugLevel > 2) PluginContext.Log.Info("It's my. Write order as oldOrder.");
                oldOrder = order;
                WriteLog(order, 4);
            }

        }

        private void ShowOkPopupOnClosedOrderScreen(IOrder order, ICashRegisterInfo cashRegisterInfo, IViewManager viewManager)
        {
            // Prints the stored receipt when both the stored order and a receipt printer are
            // found. Otherwise nothing is printed, apart from the not-found notification that
            // CaterBookDetailedReportByOrderId shows.
            var result = CaterBookDetailedReportByOrderId(order.Id);
            var resultPrinter = PluginContext.Operations.TryGetReceiptChequePrinter();

            if (result != null && resultPrinter != null)
            {
                PluginContext.Operations.Print(resultPrinter, result);
            }
        }
        private void ShowOkPopupOnPastOrderScreen(Guid orderId, ICashRegisterInfo cashRegisterInfo, IViewManager viewManager)
        {
            // Same printing as the closed-order button, for an order given only by its id.
            var result = CaterBookDetailedReportByOrderId(orderId);
            var resultPrinter = PluginContext.Operations.TryGetReceiptChequePrinter();

            if (result != null && resultPrinter != null)
            {
                PluginContext.Operations.Print(resultPrinter, result);

                var findOrdersinDB = cbpContext.Orders.FirstOrDefault(ord => ord.State.Equals((int)EnumOrderState.Sale) || ord.State.Equals((int)EnumOrderState.RefundClosed));

                if (findOrdersinDB != null) 
                {
                    PluginContext.Log.Info($"Order {orderId} was found in DB. Write this data to orderPast value.");
                    orderPast = findOrdersinDB;
                }
            }
        }

        /// <summary>
        /// Choice entries for ShowRoomSelector. Ids 1 to 3 are the case labels of its switch, so
        /// changing an id requires changing the matching case.
        /// </summary>
        public class ShowRoomSelectorList
        {
            public int Id { get; }
            public string Name { get; }

            public ShowRoomSelectorList(int Id, string Name)
            {
                this.Id = Id;
                this.Name = Name;
            }

            public static List<ShowRoomSelectorList> GetList
            {
                get
                {
                    // A new list is built on each read, so the labels come from the Language
                    // values current at that moment.
                    var types = new List<ShowRoomSelectorList>
                    {
                        new ShowRoomSelectorList(1, Language.SelectTypeByRoom),
                        new ShowRoomSelectorList(2, Language.SelectTypeByList),
                        new ShowRoomSelectorList(3, Language.SelectTypeByName),

                    };

                    return types;
                }
            }

        }

        /// <summary>
        /// Menu entries whose constructor is private, so entries exist only in the three static
        /// lists below. Each list's ids must match the switch in the menu method that shows it.
        /// </summary>
        internal class CaterBookMenu
        {
            public int Id { get; }
            public string Name { get; }

            private CaterBookMenu(int _id, string _name)
            {
                this.Id = _id;
                this.Name = _name;
            }

            /// <summary>
            /// Static lists are built once, when the class is first used, so their labels keep the
            /// Language values of that moment, unlike ShowRoomSelectorList.GetList.
            /// </summary>
            public static List<CaterBookMenu> getGeneralMenu = new List<CaterBookMenu>
            {
                new CaterBookMenu(1, Language.GeneralMenuPrintCurrentShift),
                new CaterBookMenu(2, Language.GeneralMenuPrintClosedShifts),
                new CaterBookMenu(3, Language.GeneralMenuClearEmergencyRefund),
                new CaterBookMenu(4, Language.SettingsMenu),
            };

            public static List<CaterBookMenu> getSettingsMenu = new List<CaterBookMenu>
            {
                new CaterBookMenu(1, Language.ShowConfigurationMenu),
                new CaterBookMenu(2, Language.SetProviderMenu),
                new CaterBookMenu(3, Language.SetPropertyIDMenu),
                new CaterBookMenu(4, Language.SetPasswordMenu), 
            };

            /// <summary>
            /// Ids 3 and 4 reuse the room-search and full-list labels of the payment room selector.
            /// </summary>
            public static List<CaterBookMenu> getOrdersDetailMenu = new List<CaterBookMenu>
            {
                new CaterBookMenu(1, Language.GeneralMenuSummaryReport),
                new CaterBookMenu(2, Language.OrdersDetailMenuAllOrders),
                new CaterBookMenu(3, Language.SelectTypeByRoom),
                new CaterBookMenu(4, Language.SelectTypeByList)
            };
        }

        /// <summary>
        /// Структура дл анализа Комнаты и Бронирования с подсчётом через LINQ
        /// </summary>
        public class RoomBooking
        {
            /// <summary>
            /// Filled from grouped stored orders. The chooser shows Room with Booking in brackets,
            /// and CaterBookDetailedReportByRoomIdBookingId filters on both values.
            /// </summary>
            public String Room, Booking;
            public RoomBooking() { }
        }
    }
}
