/*
 * Adds an extension that authenticates the plugin user with a fixed PIN constant and returns the
 * resulting credentials.
 */
using System;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.FiskalyService
{
    static class OperationServiceExtensions
    {
        const string Pin = "<PLUGIN_USER_PIN>";

        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (AuthenticationException)
            {
                // A failed authentication is logged as a warning and rethrown unchanged, so
                // callers still receive the AuthenticationException.
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }
    }
}
