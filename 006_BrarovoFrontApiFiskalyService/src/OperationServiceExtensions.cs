using System;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Набор расширений для <see cref="IOperationService"/>.
    /// </summary>
    internal static class OperationServiceExtensions
    {
        private static string Pin => Properties.Settings.Default.PluginUserPin;

        /// <summary>
        /// Запрашивает у пользователя <see cref="ICredentials"/>.
        /// </summary>
        /// <param name="operationService">Сервис операций.</param>
        /// <returns><see cref="ICredentials"/>.</returns>
        public static ICredentials GetCredentials([NotNull] this IOperationService operationService)
        {
            // Check explicitly: an extension method can be called on a null receiver without a
            // NullReferenceException.
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                // The plugin signs in with the PluginUserPin setting, so the plugin user in the
                // point-of-sale system must have exactly this PIN.
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                // Rethrown after logging so the caller still sees the failed sign-in.
                throw;
            }
        }
    }
}
