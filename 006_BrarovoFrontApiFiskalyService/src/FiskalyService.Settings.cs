/*
 * Applies new device settings and decides whether they need a restart. Setup builds a
 * FiskalySettings from the incoming CashRegisterSettings and compares it with the current one. If
 * any compared value differs, it stops the device, stores both settings objects and starts the
 * device again. Otherwise it only stores them, so a change to a value outside the comparison takes
 * effect without a restart.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    using Brarovo.Front.Api.Data.Device.Settings;
    using System;
    using System.Linq;

    internal partial class FiskalyService
    {
        public void Setup(DeviceSettings newSettings)
        {
            Brarovo.Front.Api.PluginContext.Log.InfoFormat("Device: '{0} ({1})' Setup()", DeviceName, deviceId);

            // The cast expects the incoming DeviceSettings to be a CashRegisterSettings; any other
            // type throws InvalidCastException here, before any field or device state changes.
            FiskalySettings newFiskalySettings = new FiskalySettings((CashRegisterSettings)newSettings);
            var restartRequired = IsRestartRequired(newFiskalySettings);
            Brarovo.Front.Api.PluginContext.Log.Info($"Device: '{DeviceName} ({deviceId})' Setup() restartRequired: {restartRequired}");

            // Stop runs while the old uploaders and handlers are still in place, before the
            // settings fields are replaced.
            if (restartRequired)
            {
                this.Stop();
            }

            // Both fields are assigned before Start because Start reads the debug flag from
            // fiskalySettings and rebuilds fiskalySettings from cashRegisterSettings. If Start
            // throws, the new settings stay stored and the exception leaves Setup.
            this.cashRegisterSettings = (CashRegisterSettings)newSettings;
            this.fiskalySettings = newFiskalySettings;

            if (restartRequired)
            {
                this.Start();
            }
        }

        /// <summary>
        /// Returns true when any one comparison fails. Keys and the logo path compare
        /// case-sensitively and ids case-insensitively, so a TssId that changes only from upper to
        /// lower case needs no restart. List settings compare the Name of their IsDefault entry,
        /// while the flags and RetryTime compare by value.
        /// </summary>
        private bool IsRestartRequired(FiskalySettings newFiskalySettings) => !(
                (fiskalySettings.PrivateKey.Value.Equals(newFiskalySettings.PrivateKey.Value, StringComparison.InvariantCulture))
                && (fiskalySettings.PublicKey.Value.Equals(newFiskalySettings.PublicKey.Value, StringComparison.InvariantCulture))
                && (fiskalySettings.TssId.Value.Equals(newFiskalySettings.TssId.Value, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.ClientId.Value.Equals(newFiskalySettings.ClientId.Value, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.DebugMode.Value == newFiskalySettings.DebugMode.Value)
                && (fiskalySettings.RetryTime.Value == newFiskalySettings.RetryTime.Value)
                && (fiskalySettings.PrintBewirtungsBeleg.Value == newFiskalySettings.PrintBewirtungsBeleg.Value)
                && (fiskalySettings.PrintTseInformation.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(newFiskalySettings.PrintTseInformation.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.ReceiptType.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(newFiskalySettings.ReceiptType.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.ChequeFormat.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(newFiskalySettings.ChequeFormat.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.EReceiptFormat.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(newFiskalySettings.EReceiptFormat.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.MasterClientId.Value.Equals(newFiskalySettings.MasterClientId.Value, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.CashRegisterType.Values.FirstOrDefault(crt => crt.IsDefault).Name.Equals(newFiskalySettings.CashRegisterType.Values.FirstOrDefault(crt => crt.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.PrintQrCodeSize.Values.FirstOrDefault(s => s.IsDefault).Name.Equals(newFiskalySettings.PrintQrCodeSize.Values.FirstOrDefault(s => s.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.PrintQrCodeCorrection.Values.FirstOrDefault(s => s.IsDefault).Name.Equals(newFiskalySettings.PrintQrCodeCorrection.Values.FirstOrDefault(s => s.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.PrinterIiko.Values.FirstOrDefault(s => s.IsDefault).Name.Equals(newFiskalySettings.PrinterIiko.Values.FirstOrDefault(s => s.IsDefault).Name, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.MasterClientId.Value.Equals(newFiskalySettings.MasterClientId.Value, StringComparison.InvariantCultureIgnoreCase))
                && (fiskalySettings.ProcessingFlagUmsatzsteuerNichtErmittelbar.Value == newFiskalySettings.ProcessingFlagUmsatzsteuerNichtErmittelbar.Value)
                && (fiskalySettings.LogoPath.Value.Equals(newFiskalySettings.LogoPath.Value, StringComparison.InvariantCulture))
                );
    }
}
