using System;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.CaterBookPlugin
{
    /// <summary>
    /// Расширения для IOperationService, позволяющие удобно запихать ввод PIN кода в нужную операцию.
    /// </summary>
    internal static class OperationServiceExtensions
    {
        private const string Pin = "PLUGIN_PIN_PLACEHOLDER";

        /// <summary>
        /// Авторизоваться с пин-кодом плагина.
        /// </summary>
        /// <returns>Учетные данные пользователя</returns>
        /// <exception cref="AuthenticationException">Если не удалось авторизоваться с пин-кодом плагина, то 
        /// есть например роль пользователя плагина лишена права использовать PIN код
        /// </exception>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException("operationService");
            }

            try
            {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }
    }
}
