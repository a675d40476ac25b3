/*
 * Registers the Dalsanor cash register factory with the host when the plugin is constructed and
 * keeps the registration handle so Dispose can undo it. Configuration is loaded before the factory
 * is created because the factory reads it for its defaults. A license or registration failure logs
 * a warning, shuts the plugin down and leaves no subscriptions to dispose.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.Dalsanor
{
	/// <summary>
	/// Плагин ККМ
	/// </summary>
	[PluginLicenseModuleId(21041318)]
	public sealed class DalsanorCashRegisterPlugin : IFrontPlugin
	{
		/// <summary>
		/// Подписки
		/// </summary>
		private readonly List<IDisposable> subscriptions;

		/// <summary>
		/// Выполняет освобождение ресурсов
		/// </summary>
		public void Dispose()
		{
			if (subscriptions != null)
			{
				foreach (var subscription in subscriptions)
				{
					if (subscription != null)
					{
						subscription.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Конструктор плагина
		/// </summary>
		public DalsanorCashRegisterPlugin()
		{
			DalsanorConfiguration.LoadConfiguration();
			DalsanorAddSQLCE40Factory.AddSQL40();
			subscriptions = new List<IDisposable>();
			var cashRegisterFactory = new DalsanorCashRegisterFactory();
			try
			{
				subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(cashRegisterFactory));
			}
			catch (LicenseRestrictionException e)
			{
				PluginContext.Log.Warn(e.Message);
				PluginContext.Shutdown();
				// Returning here skips the success log; subscriptions stays empty, so Dispose does
				// nothing.
				return;
			}
			catch (PaymentSystemRegistrationException e)
			{
				PluginContext.Log.WarnFormat("'{0}' wasn't registered. Reason: {1}", cashRegisterFactory.CodeName, e.Message);
				PluginContext.Shutdown();
				return;
			}
			PluginContext.Log.InfoFormat("'{0}' was successfully registered on server.", cashRegisterFactory.CodeName);
		}
	}
}
