using System;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Помощник в работе с кассовым аппаратом. Используется для печати отложенных чеков, возвратов, исправляющих чеков и т.п.
    /// See <see cref="IChequeTaskProcessor"/>
    /// </summary>
    public class MealVoucherChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// Если true, то этот процессор становится основным и будет печатать основное содержание чека.
        /// Если false, то этот процессов работает в режиме надстройки. Становится недоступно <see cref="IChequeTaskProcessor.SubscribeOnChequeExecution"/>.
        /// Помогает в печати альтернативных чеков. Прим: печать внернего чека в PDF файла, печать на купоннрй принтер дополнительной информации.
        /// </summary>
        public bool IsPrimary => false;

        //
        // IChequeTaskProcessor Members
        //

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask,
            ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, UI.IViewManager viewManager)
        {
            // An empty result lets the cheque task proceed unchanged; this processor is a passive
            // hook and alters nothing on the receipt.
            return new BeforeDoCheckActionResult();
        }

        /// <summary>
        /// X and Z report hooks do nothing; device reports are printed without interference.
        /// </summary>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, UI.IViewManager viewManager)
        {

        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, UI.IViewManager viewManager)
        {

        }

        /// <summary>
        /// Вручную подключает плагин к системе.
        /// Регистрируется обработчик чеков в случае, если плагин поддерживается лицензией, иначе выводится сообщение в лог.
        /// </summary>
        /// <returns>
        /// Объект <see cref="IDisposable"/>, который можно вызвать, чтобы вручную отписать плагин. 
        /// В случае, если лицензия не поддерживается, будет возвращено null.
        /// </returns>
        public static IDisposable Register()
        {
            // Stays null when registration is refused, so callers must null-check before
            // disposing.
            IDisposable result = null;

            // Only a license restriction is caught; any other failure from registration propagates
            // to the caller.
            try
            {
                // Keep the returned handle: disposing it unsubscribes this processor from cheque
                // tasks.
                result = PluginContext.Operations.RegisterChequeTaskProcessor(new MealVoucherChequeTaskProcessor());
                PluginContext.Log.Info("Subscribe to CalnoZaChequeTaskProcessor.");
            }
            catch (LicenseRestrictionException e)
            {
                // A license refusal is logged as a warning instead of stopping plugin startup.
                PluginContext.Log.Warn(e.Message);
            }

            return result;
        }

        /// <summary>
        /// The After* callbacks below are empty because the interface requires them and the plugin
        /// has nothing to do after fiscal operations.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, UI.IViewManager viewManager) { }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager) { }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, UI.IViewManager viewManager) { }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, UI.IViewManager viewManager) { 
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, UI.IViewManager viewManager) { 
        }

        #region Для версии

        /// <summary>
        /// Called before payment in. Stub. See <see cref="IChequeTaskProcessor.BeforePayIn"/>
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, UI.IViewManager viewManager)
        {
        }

        /// <summary>
        /// Called before payment out. Stub. <see cref="IChequeTaskProcessor.BeforePayOut"/>
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, UI.IViewManager viewManager)
        {
        }
        #endregion
    }
}
