/*
 * Exposes one cash register's fiscal-device configuration as typed settings, looked up by name in
 * a wrapped CashRegisterSettings. A block of static DeviceSetting objects records each setting's
 * key name, display label and starting value. Choice settings also carry their offered codes, with
 * exactly one marked as default. Each public property calls GetSetting with its own nameof, which
 * is the same text the matching default uses as its Name. The wrapped list is scanned again on
 * every read, and nothing besides the settings passed to the constructor is held. Tax items are
 * the exception: they come from FiskalyService, not from the register's settings.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Enums;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using Brarovo.Front.Api.FiskalyService.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Wraps one CashRegisterSettings value and holds no other instance state, so every typed
    /// property reflects whatever that value's Settings list contains at the moment it is read.
    /// </summary>
    internal class FiskalySettings
    {
        /// <summary>
        /// Set once in the constructor and readonly afterwards; GetSetting reads its Settings list
        /// on every call.
        /// </summary>
        private readonly CashRegisterSettings cashRegisterSettings;

        /// <summary>
        /// Stores the given settings without checking them; nothing is looked up until a typed
        /// property is read.
        /// </summary>
        public FiskalySettings(CashRegisterSettings cashRegisterSettings)
        {
            this.cashRegisterSettings = cashRegisterSettings;
        }

        /// <summary>
        /// Exposes the wrapped settings, so callers can also reach entries in the Settings list
        /// that have no typed property in this class.
        /// </summary>
        public CashRegisterSettings CashRegisterSettings
        {
            get { return cashRegisterSettings; }
        }


        #region Default values

        /// <summary>
        /// Name comes from nameof(PublicKey), so the stored key is the literal text PublicKey,
        /// which is the same key the PublicKey property passes to GetSetting; renaming the property
        /// renames both at once.
        /// </summary>
        private static readonly DeviceStringSetting DefaultPublicKey = new DeviceStringSetting
                                                                       {
                                                                           Name = nameof(PublicKey),
                                                                           Value = "",
                                                                           Label = Language.PublicKeySetting
                                                                       };

        /// <summary>
        /// Same pattern as the public key: key text PrivateKey, an empty starting value and a label
        /// taken from the Language resources.
        /// </summary>
        private static readonly DeviceStringSetting DefaultPrivateKey = new DeviceStringSetting
                                                                        {
                                                                            Name = nameof(PrivateKey),
                                                                            Value = "",
                                                                            Label = Language.PrivateKeySetting
                                                                        };

        /// <summary>
        /// Starts as the string form of Guid.Empty rather than an empty string; ClientId and
        /// MasterClientId use the same kind of default.
        /// </summary>
        private static readonly DeviceStringSetting DefaultTssId = new DeviceStringSetting
                                                                   {
                                                                       Name = nameof(TssId),
                                                                       Value = Guid.Empty.ToString(),
                                                                       Label = Language.TssIdSetting
                                                                   };

        /// <summary>
        /// The label is a fixed English string instead of a Language resource, so it stays the same
        /// in every UI language.
        /// </summary>
        private static readonly DeviceStringSetting DefaultTssIdAdminPuk = new DeviceStringSetting
                                                                           {
                                                                               Name = nameof(TssIdAdminPuk),
                                                                               Value = string.Empty,
                                                                               Label = "TSS ID Admin Puk"
                                                                           };

        /// <summary>
        /// Key text ClientId; it has the same GUID-formatted starting value as TssId and
        /// MasterClientId.
        /// </summary>
        private static readonly DeviceStringSetting DefaultClientId = new DeviceStringSetting
                                                                      {
                                                                          Name = nameof(ClientId),
                                                                          Value = Guid.Empty.ToString(),
                                                                          Label = Language.ClientIdSetting
                                                                      };

        /// <summary>
        /// Plain integer kept separate, so the DeviceNumberSetting below gets its starting value of
        /// 15 from this constant.
        /// </summary>
        private const int defaultRetryTime = 15;
        /// <summary>
        /// SettingKind Int marks the value as a whole number; the RetryTime property expects a
        /// DeviceNumberSetting under this key, and any other subtype there makes its cast fail.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultRetryTime = new DeviceNumberSetting
                                                                       {
                                                                           Name = nameof(RetryTime),
                                                                           Value = defaultRetryTime,
                                                                           SettingKind = DeviceNumberSettingKind.Int,
                                                                           Label = Language.RetryTimeSetting
                                                                       };

        /// <summary>
        /// Codes are produced with EnumCashRegisterTypes.ToString(), so the stored names are the
        /// enum member names MASTER, SLAVE_WITHOUT_TSS and SLAVE_WITH_TSS. Renaming an enum member
        /// changes the code it stands for.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultCashRegisterType = new DeviceCustomEnumSetting {
            IsList = true,
            Label = Language.CashRegisterTypeSettings,
            Name = nameof(CashRegisterType),
            Values =
                new List<DeviceCustomEnumSettingValue> {
                    new DeviceCustomEnumSettingValue()
                        {
                            // MASTER is the only entry flagged IsDefault here; the two slave
                            // entries set it to false explicitly.
                            IsDefault = true,
                            Label = "Master",
                            Name = EnumCashRegisterTypes.MASTER.ToString()
                        },
                    new DeviceCustomEnumSettingValue()
                        {
                            IsDefault = false,
                            Label = "Slave without TSS",
                            Name = EnumCashRegisterTypes.SLAVE_WITHOUT_TSS.ToString()
                        },
                    new DeviceCustomEnumSettingValue()
                        {
                            IsDefault = false,
                            Label = "Slave with TSS",
                            Name = EnumCashRegisterTypes.SLAVE_WITH_TSS.ToString()
                        }
                }
        };

        /// <summary>
        /// Key text MasterClientId, with the same GUID-formatted starting value as ClientId.
        /// </summary>
        private static readonly DeviceStringSetting DefaultMasterClientId = new DeviceStringSetting
                                                                            {
                                                                                Name = nameof(MasterClientId),
                                                                                Value = Guid.Empty.ToString(),
                                                                                Label = Language.MasterClientIdSetting
                                                                            };

        /// <summary>
        /// A boolean flag that starts off; its label comes from the Language resources while the
        /// key uses the property name unchanged.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultProcessingFlagUmsatzsteuerNichtErmittelbar = new DeviceBooleanSetting
                                                                                                         {
                                                                                                             Label = Language.ProcessingFlagUmsatzsteuerNichtErmittelbarSettings,
                                                                                                             Name = nameof(ProcessingFlagUmsatzsteuerNichtErmittelbar),
                                                                                                             Value = false
                                                                                                         };

        /// <summary>
        /// Three codes, TSONLY, TSEQR and QRONLY, built with the two-argument constructor as code
        /// and label; TSEQR is the default. Unlike the other choice settings, IsList is not set
        /// here, so it keeps the type's own default.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultPrintTseInformation = new DeviceCustomEnumSetting
                                                                                     {
                                                                                         Name = nameof(PrintTseInformation),
                                                                                         Values = new List<DeviceCustomEnumSettingValue>
                                                                                                  {
                                                                                                      new DeviceCustomEnumSettingValue("TSONLY", "TSE only"),
                                                                                                      new DeviceCustomEnumSettingValue("TSEQR", "TSE and QR") { IsDefault = true },
                                                                                                      new DeviceCustomEnumSettingValue("QRONLY", "QR only")
                                                                                                  },
                                                                                         Label = "Print TSE"
                                                                                     };

        /// <summary>
        /// Five lowercase codes ordered from tiny to extralarge, each with the same text as code
        /// and label; normal is the default.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultPrintQrCodeSize = new DeviceCustomEnumSetting
                                                                                 {
                                                                                     Name = nameof(PrintQrCodeSize),
                                                                                     IsList = true,
                                                                                     Label = Language.FiskalySettings_QRCodeSize,
                                                                                     Values = new List<DeviceCustomEnumSettingValue>
                                                                                              {
                                                                                                  new DeviceCustomEnumSettingValue("tiny", "tiny"),
                                                                                                  new DeviceCustomEnumSettingValue("small", "small"),
                                                                                                  new DeviceCustomEnumSettingValue("normal", "normal") { IsDefault = true },
                                                                                                  new DeviceCustomEnumSettingValue("large", "large"),
                                                                                                  new DeviceCustomEnumSettingValue("extralarge", "extralarge")
                                                                                              }
                                                                                 };

        /// <summary>
        /// Four lowercase codes from low to ultra, with matching labels; medium is the default.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultPrintQrCodeCorrection = new DeviceCustomEnumSetting
                                                                                       {
                                                                                           Name = nameof(PrintQrCodeCorrection),
                                                                                           IsList = true,
                                                                                           Label = Language.FiskalySettings_QRCodeCorrection,
                                                                                           Values = new List<DeviceCustomEnumSettingValue>
                                                                                                    {
                                                                                                        new DeviceCustomEnumSettingValue("low", "low"),
                                                                                                        new DeviceCustomEnumSettingValue("medium", "medium") { IsDefault = true },
                                                                                                        new DeviceCustomEnumSettingValue("high", "high"),
                                                                                                        new DeviceCustomEnumSettingValue("ultra", "ultra")
                                                                                                    }
                                                                                       };


        /// <summary>
        /// Two codes with a fixed English label; STANDARD is the default and the second code is
        /// shown as Pizza Chain.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultChequeFormat = new DeviceCustomEnumSetting
                                                                              {
                                                                                  Name = nameof(ChequeFormat),
                                                                                  IsList = true,
                                                                                  Label = "Cheque format",
                                                                                  Values = new List<DeviceCustomEnumSettingValue>
                                                                                           {
                                                                                               new DeviceCustomEnumSettingValue("STANDARD", "Standard") { IsDefault = true },
                                                                                               new DeviceCustomEnumSettingValue("PAPAJOHNS", "Pizza Chain")
                                                                                           }
                                                                              };

        /// <summary>
        /// Starts off; the key text PrintBewirtungsBeleg is also what the property of that name
        /// looks up.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultPrintBewirtungsBeleg = new DeviceBooleanSetting
                                                                                   {
                                                                                       Name = nameof(PrintBewirtungsBeleg),
                                                                                       Value = false,
                                                                                       Label = Language.PrintBewirtungsBeleg
                                                                                   };

        /// <summary>
        /// Codes are the strings "1" to "3", compared as text and not as numbers; "1", the receipt
        /// printer, is the default.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultPrinterBraratro = new DeviceCustomEnumSetting
                                                                             {
                                                                                 Name = nameof(PrinterBraratro),
                                                                                 Label = "Print document to",
                                                                                 IsList = true,
                                                                                 Values = new List<DeviceCustomEnumSettingValue>
                                                                                          {
                                                                                              new DeviceCustomEnumSettingValue("1", "Receipt printer")
                                                                                              {
                                                                                                  // Code and label come from the constructor
                                                                                                  // arguments, and the object initializer only adds
                                                                                                  // the default flag.
                                                                                                  IsDefault = true
                                                                                              },

                                                                                              new DeviceCustomEnumSettingValue("2", "Bill printer"),
                                                                                              new DeviceCustomEnumSettingValue("3", "Document printer")
                                                                                          }
                                                                             };

        /// <summary>
        /// ReceiptType codes start at "0", which means print only and is the default, while
        /// PrinterBraratro codes start at "1". The two code sets are independent and must not be
        /// mixed.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultReceiptType = new DeviceCustomEnumSetting
                                                                             {
                                                                                 Name = nameof(ReceiptType),
                                                                                 Label = "Receipt type",
                                                                                 IsList = true,
                                                                                 Values = new List<DeviceCustomEnumSettingValue>
                                                                                          {
                                                                                              new DeviceCustomEnumSettingValue("0", "Print only")
                                                                                              {
                                                                                                  // "0", print only, is the default for this list.
                                                                                                  IsDefault = true
                                                                                              },

                                                                                              new DeviceCustomEnumSettingValue("1", "Print and EReceipt"),
                                                                                              new DeviceCustomEnumSettingValue("2", "EReceipt only")
                                                                                          }
                                                                             };

        /// <summary>
        /// Codes "0" to "3" are plain strings like the other lists here; "0", show QR only, is the
        /// default, and "3" is the only option labelled with both e-mail and SMS.
        /// </summary>
        private static readonly DeviceCustomEnumSetting DefaultEReceiptFormat = new DeviceCustomEnumSetting
                                                                                {
                                                                                    Name = nameof(EReceiptFormat),
                                                                                    Label = "EReceipt format",
                                                                                    IsList = true,
                                                                                    Values = new List<DeviceCustomEnumSettingValue>
                                                                                             {
                                                                                                 new DeviceCustomEnumSettingValue("0", "Show QR only")
                                                                                                 {
                                                                                                     // Only the first option is flagged as default; the
                                                                                                     // three that send a message leave IsDefault unset.
                                                                                                     IsDefault = true
                                                                                                 },

                                                                                                 new DeviceCustomEnumSettingValue("1", "Show QR and send e-mail"),
                                                                                                 new DeviceCustomEnumSettingValue("2", "Show QR and send SMS"),
                                                                                                 new DeviceCustomEnumSettingValue("3", "Show QR and send email and SMS")
                                                                                             }
                                                                                };

        /// <summary>
        /// Starts as an empty string with a fixed English label; the LogoPath property reads the
        /// entry stored under the key LogoPath.
        /// </summary>
        private static DeviceStringSetting DefaultLogoPath = new DeviceStringSetting
                                                             {
                                                                 Name = nameof(LogoPath),
                                                                 Label = "Path to logo",
                                                                 Value = string.Empty
                                                             };

        /// <summary>
        /// Starts off; the label comes from the Language resources.
        /// </summary>
        private static readonly DeviceBooleanSetting DefaultDebugMode = new DeviceBooleanSetting
                                                                        {
                                                                            Name = nameof(DebugMode),
                                                                            Value = false,
                                                                            Label = Language.DebugModeSetting
                                                                        };
        #endregion


        #region DeviceSettings

        /// <summary>
        /// Returns the first entry in the wrapped Settings list whose Name equals name exactly. If
        /// names repeat, later entries are never returned. The scan runs on every call and nothing
        /// is cached. T must be the subtype actually stored under that key. For example, a
        /// DeviceStringSetting stored as RetryTime makes
        /// GetSetting&lt;DeviceNumberSetting&gt;("RetryTime") throw InvalidCastException.
        /// </summary>
        private T GetSetting<T>(string name) where T : DeviceSetting
        {
            // FirstOrDefault yields null when no name matches, and casting null to a reference
            // type gives null, so a missing key returns null instead of throwing.
            return (T)cashRegisterSettings.Settings.FirstOrDefault(setting => setting.Name == name);
        }

        /// <summary>
        /// Unlike every other property here, this one does not read cashRegisterSettings; it
        /// returns FiskalyService.DefaultTaxItems, so it does not vary between registers.
        /// </summary>
        public System.Collections.Generic.List<FiscalRegisterTaxItem> FiscalRegisterTaxItems => FiskalyService.DefaultTaxItems;

        /// <summary>
        /// Each property from here on passes its own nameof to GetSetting, so the lookup key always
        /// equals the property name. Any property can return null when the register has no entry
        /// under that key.
        /// </summary>
        public DeviceStringSetting PublicKey => GetSetting<DeviceStringSetting>(nameof(PublicKey));

        public DeviceStringSetting PrivateKey => GetSetting<DeviceStringSetting>(nameof(PrivateKey));

        /// <summary>
        /// Same lookup as PublicKey, under the key TssId.
        /// </summary>
        public DeviceStringSetting TssId => GetSetting<DeviceStringSetting>(nameof(TssId));

        public DeviceStringSetting TssIdAdminPuk => GetSetting<DeviceStringSetting>(nameof(TssIdAdminPuk));

        public DeviceStringSetting ClientId => GetSetting<DeviceStringSetting>(nameof(ClientId));

        /// <summary>
        /// The type argument is DeviceNumberSetting, matching DefaultRetryTime; the other
        /// properties here use the string, boolean or choice subtype of their default.
        /// </summary>
        public DeviceNumberSetting RetryTime => GetSetting<DeviceNumberSetting>(nameof(RetryTime));

        /// <summary>
        /// Returns the whole choice setting rather than the selected code; the codes defined for it
        /// here are the EnumCashRegisterTypes member names.
        /// </summary>
        public DeviceCustomEnumSetting CashRegisterType => GetSetting<DeviceCustomEnumSetting>(nameof(CashRegisterType));

        /// <summary>
        /// Read the same way as ClientId, under the key MasterClientId.
        /// </summary>
        public DeviceStringSetting MasterClientId => GetSetting<DeviceStringSetting>(nameof(MasterClientId));

        /// <summary>
        /// Expects a DeviceBooleanSetting, matching
        /// DefaultProcessingFlagUmsatzsteuerNichtErmittelbar.
        /// </summary>
        public DeviceBooleanSetting ProcessingFlagUmsatzsteuerNichtErmittelbar => GetSetting<DeviceBooleanSetting>(nameof(ProcessingFlagUmsatzsteuerNichtErmittelbar));

        /// <summary>
        /// Returns the choice setting whose codes here are TSONLY, TSEQR and QRONLY.
        /// </summary>
        public DeviceCustomEnumSetting PrintTseInformation => GetSetting<DeviceCustomEnumSetting>(nameof(PrintTseInformation));

        /// <summary>
        /// Returns the choice setting whose codes here run from tiny to extralarge.
        /// </summary>
        public DeviceCustomEnumSetting PrintQrCodeSize => GetSetting<DeviceCustomEnumSetting>(nameof(PrintQrCodeSize));

        /// <summary>
        /// Returns the choice setting whose codes here run from low to ultra.
        /// </summary>
        public DeviceCustomEnumSetting PrintQrCodeCorrection => GetSetting<DeviceCustomEnumSetting>(nameof(PrintQrCodeCorrection));

        /// <summary>
        /// Returns the choice setting whose default code here is STANDARD.
        /// </summary>
        public DeviceCustomEnumSetting ChequeFormat => GetSetting<DeviceCustomEnumSetting>(nameof(ChequeFormat));

        /// <summary>
        /// Expects a DeviceBooleanSetting, matching DefaultPrintBewirtungsBeleg.
        /// </summary>
        public DeviceBooleanSetting PrintBewirtungsBeleg => GetSetting<DeviceBooleanSetting>(nameof(PrintBewirtungsBeleg));

        /// <summary>
        /// Codes here start at "1" and belong only to this setting, so they must not be compared
        /// with ReceiptType codes.
        /// </summary>
        public DeviceCustomEnumSetting PrinterBraratro => GetSetting<DeviceCustomEnumSetting>(nameof(PrinterBraratro));

        /// <summary>
        /// Codes here start at "0", so the same text, such as "1", means something different than
        /// it does in PrinterBraratro.
        /// </summary>
        public DeviceCustomEnumSetting ReceiptType => GetSetting<DeviceCustomEnumSetting>(nameof(ReceiptType));

        /// <summary>
        /// Returns the choice setting whose codes here run from "0" to "3".
        /// </summary>
        public DeviceCustomEnumSetting EReceiptFormat => GetSetting<DeviceCustomEnumSetting>(nameof(EReceiptFormat));

        /// <summary>
        /// Returns the string setting stored under the key LogoPath, or null if the register has no
        /// entry with that name.
        /// </summary>
        public DeviceStringSetting LogoPath => GetSetting<DeviceStringSetting>(nameof(LogoPath));

        /// <summary>
        /// Expects a DeviceBooleanSetting, matching DefaultDebugMode.
        /// </summary>
        public DeviceBooleanSetting DebugMode => GetSetting<DeviceBooleanSetting>(nameof(DebugMode));

        #endregion
    }
}
