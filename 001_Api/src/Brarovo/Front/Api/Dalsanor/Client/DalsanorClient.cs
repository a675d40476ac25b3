/*
 * Drives a fiscal cash register over HTTP with JSON requests and mirrors each successful register
 * operation into a local .sdf database of shifts and cheques through a LINQ to SQL context. The
 * constructor sets up a shared static HttpClient and database context and creates the database if
 * it is missing. Each public command builds a JsonRequestClass and sends it with RequestJson. Only
 * on response code 0 (and, for documents, a non-empty LongId) does it update the open shift's
 * running cash and income totals, insert or rewrite a cheque row, and call SubmitChanges.
 * GetOpenShiftDB supplies the open shift and the last per-shift cheque number, and
 * GetCashRegisterResult reads the newest shift and cheque back as the command result. Register
 * errors surface as DalsanorException and most local database errors as DalsanorDBException.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Dalsanor.Client.Exceptions;
using Brarovo.Front.Api.Dalsanor.Enums;
using Brarovo.Front.Api.Dalsanor.JSON;
using Brarovo.Front.Api.UI;
using System;
using Brarovo.Front.Api.VELRIRIO.Dalsanor;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;

namespace Brarovo.Front.Api.Dalsanor.Client
{
    using Client.Exceptions;
    using Data = Brarovo.Front.Api.Dalsanor.JSON.Data;
    using System.Data.SqlClient;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Deriving from MarshalByRefObject lets instances be called through a proxy across application
    /// domains. InitializeLifetimeService returning null keeps that proxy from expiring. The HTTP
    /// client, database context and DebugLevel are static, so constructing any instance
    /// reconfigures them for every instance.
    /// </summary>
    internal sealed class DalsanorClient : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Shared by every command through RequestJson. Each constructor call disposes the previous
        /// client and installs a new one, so the last constructed address and timeout win.
        /// </summary>
        static HttpClient httpClient;

        /// <summary>
        /// Thresholds used in this class: above 1 logs database creation, above 2 lets WriteLog
        /// write anything, above 3 also logs cheque rows before they are saved.
        /// </summary>
        public static int DebugLevel;

        /// <summary>
        /// Assigned only in the constructor through GetInstance. Every database method reads it, so
        /// none of them works until an instance has been constructed.
        /// </summary>
        static DalsanorDBContext osdbContext = null;
        /// <summary>
        /// File name joined to the plugin's data storage directory to form the database path.
        /// </summary>
        const string dbName = "dalsanordb10.sdf";

        /// <summary>
        /// Closed shifts whose Closed time falls before midnight this many days ago are removed by
        /// DalsanorDBCutting.
        /// </summary>
        readonly int limitdays = 18; //delete closed shifts older than this from DB

        /// <summary>
        /// timeout is in whole seconds, for example 30 gives a 30-second HttpClient timeout.
        /// ipaddress must parse as an absolute URI because it becomes the client's BaseAddress.
        /// </summary>
        public DalsanorClient(string ipaddress, int timeout, int debugLevel)
        {
            // The field is static, so an earlier instance's client is disposed here before being
            // replaced.
            if (httpClient != null)
            {
                httpClient.Dispose();
            }
            httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, timeout);

            httpClient.BaseAddress = new Uri(ipaddress ?? "");
            // Every request from this client advertises JSON as the accepted response type.
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            // Static, so the new level also applies to instances created earlier.
            DebugLevel = debugLevel;

            //DBoperation
            var storagePath = EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath());
            var dbPath = Path.Combine(storagePath, dbName);
            PluginContext.Log.Info("Database path : " + dbPath);
            // The whole connection string is built here with the file path quoted, and the file is
            // opened read-write. CreateDB must run next so that the Shifts and Cheques tables
            // exist before any command queries them.
            osdbContext = DalsanorDBContext.GetInstance(@"Persist Security Info = False; Data Source = """ + dbPath + @"""; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1");
            CreateDB();
        }

        /// <summary>
        /// Under WOW64 file system redirection, a 32-bit process on a 64-bit OS that asks for
        /// System32 is sent to SysWOW64. This method rewrites the path to its SysWOW64 form,
        /// creates every directory level of it, and returns it. For example, C:\Windows\System32\x
        /// becomes C:\Windows\SysWOW64\x.
        /// </summary>
        private string EnsureStoragePath(string storagePath)
        {
            // A 32-bit OS or a 64-bit process sees the path as given, so it is returned untouched.
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return storagePath;
            }

            // ToLower makes the match case-insensitive, so System32, SYSTEM32 and system32 parts
            // are all replaced with SysWOW64.
            var storagePathParts = storagePath.Split(Path.DirectorySeparatorChar)                
                .Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();

            // Contains is case-sensitive. Only replaced parts, or parts already spelled exactly
            // SysWOW64, move on to the directory creation below; any other path is returned as it
            // came in.
            if (!storagePathParts.Contains("SysWOW64"))
            {
                return storagePath;
            }

            // tmpPath grows one part per pass, so each directory level can be checked and created
            // in order from the root down.
            var tmpPath = string.Empty;
            bool isFirst = true;
            foreach (var item in storagePathParts)
            {
                // The first part gets a separator inserted after its first two characters, so C:
                // becomes C:\. Without it, Path.Combine would join C: and Windows as the
                // drive-relative C:Windows. The first part must be at least two characters long,
                // or Insert throws ArgumentOutOfRangeException.
                tmpPath = Path.Combine(tmpPath, isFirst ? item.Insert(2, Path.DirectorySeparatorChar.ToString()) : item);
                if (isFirst)
                {
                    isFirst = false;
                }

                // Creating each missing level means the full SysWOW64 directory exists before the
                // database file is opened inside it.
                if (!Directory.Exists(tmpPath))
                {
                    PluginContext.Log.InfoFormat("Creating '{0}'", tmpPath);
                    Directory.CreateDirectory(tmpPath);
                }
            }

            // The returned path is joined from the parts without the extra separator. Joining C:,
            // Windows and SysWOW64 gives C:\Windows\SysWOW64.
            return string.Join(Path.DirectorySeparatorChar.ToString(), storagePathParts);
        }

        /// <summary>
        /// Sends a CloseShift request with no token data. Only when the register answers 0 is the
        /// local open shift stamped with the current time as its Closed value. If no open shift
        /// exists, GetOpenShiftDB first creates one, so there is always a row to stamp.
        /// </summary>
        public CashRegisterResult CloseShiftCommand()
        {
            // CheckData-only requests carry just a check type. Document, deposit and withdraw
            // requests use CheckAndTokenData and add token parameters.
            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckData);
            jsonData.RequestData.CheckData.CheckType = EnumCheckType.CloseShift;
            var json = jsonData.ToJson();
            JsonResponseClass jsonResponse = json.RequestJson(httpClient);
            if (jsonResponse.Code.Equals(0))
            {
                // Only the shift element of the tuple is used; the cheque number is irrelevant to
                // closing.
                Shifts shift = GetOpenShiftDB().shift;

                // The result is read before Closed is set, so it reports the shift totals and last
                // cheque as they stand at the moment of closing.
                var resultJs = GetCashRegisterResult();

                try
                {
                    // DalsanorDBCutting later deletes closed shifts by this local timestamp once
                    // it falls behind its cutoff.
                    shift.Closed = DateTime.Now;
                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    // A database failure here leaves the register shift closed while the local
                    // shift stays open, and the error is reported as DalsanorDBException.
                    throw new DalsanorDBException(ex.ToJson(), nameof(CloseShiftCommand));
                }

                return resultJs;
            }
            else
            {
                // Any non-zero code passes the whole response into the exception.
                throw new DalsanorException(jsonResponse, nameof(CloseShiftCommand));
            }
        }

        /// <summary>
        /// Cancellation of a sale or prepayment
        /// </summary>
        public CashRegisterResult CreateDocumentCancel(ChequeTask chequeTask, IViewManager viewManager)
        {
            // Cancelling first finds the original cheque locally, then asks the register for a
            // Rollback of that document by its LongId. On success it lowers the shift totals and
            // rewrites the same cheque row as a rollback rather than adding a new row.
            WriteLog(chequeTask);

            //cashless sum, card payments or there is nohting
            Cheques oldCheque = null;
            // This filter drops Credit, Prepayment and Bonuses entries but keeps Cash entries.
            var cardPayments = chequeTask.CardPayments.Where(cs => !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString()));
            var cashlessSum = (cardPayments != null) ? cardPayments.Sum(ch => ch.Sum) : 0;
            // Both sales and prepayments are stored with DocType Sale, so the lookups below tell
            // them apart by State.
            var docutype = EnumCheckType.Sale.GetDescription();

            try
            {

                if (chequeTask.IsPrepay)
                { //cancel prepayment
                    // For a prepayment, the stored PrepaymentSum must equal the task's ResultSum
                    // exactly. For example, a prepayment stored as 150 matches only a cancel task
                    // whose ResultSum is 150.
                    oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.IikoOrderId.Equals(chequeTask.OrderId.ToString()) && ic.State.Equals((int)EnumDalsaNorChequeState.Prepayment) && ic.PrepaymentSum.Equals(chequeTask.ResultSum));
                    if (oldCheque == null)
                    {
                        // The fallback drops the OrderId condition, so a cheque with the same
                        // order number but a different stored order id can still be matched.
                        oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.State.Equals((int)EnumDalsaNorChequeState.Prepayment) && ic.PrepaymentSum.Equals(chequeTask.ResultSum));
                    }
                }
                else
                {
                    //cancel cheque
                    oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.IikoOrderId.Equals(chequeTask.OrderId.ToString()) && ic.State.Equals((int)EnumDalsaNorChequeState.Sale));
                    // Once a cheque has been cancelled or refunded, its DocType and State change,
                    // so a second cancel for the same order no longer finds it and fails here.
                    if (oldCheque == null)
                    {
                        // Same fallback as for prepayments: the order number and Sale state alone
                        // decide the match.
                        oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber)  && ic.State.Equals((int)EnumDalsaNorChequeState.Sale));
                    }
                }
                
                // With no matching local cheque, the register is never contacted. The
                // ArgumentException is wrapped by the catch below into DalsanorDBException.
                if (oldCheque == null)
                {
                    throw new ArgumentException($"DBOperation ({MethodBase.GetCurrentMethod().Name}: order {chequeTask.OrderId} not found", "chequeId");
                }
                // WriteLog itself needs a level above 2; this extra check limits logging of whole
                // cheque rows to levels above 3.
                if (DebugLevel > 3)
                {
                    WriteLog(oldCheque);
                }
            }
            catch (Exception ex)
            {
                throw new DalsanorDBException(ex.ToJson(), nameof(CreateDocumentCancel));
            }

            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckData);
            // The register identifies the document to roll back by the LongId stored when it was
            // issued.
            jsonData.RequestData.FiscalId = oldCheque.LongId;
            jsonData.RequestData.CheckData = new CheckData() { CheckType = EnumCheckType.Rollback };
            // The rollback request carries only the check type and the fiscal id, with no items or
            // payment totals.
            JsonResponseClass jsonResponse = jsonData.ToJson().RequestJson(httpClient);

            // A reply with code 0 but no LongId is treated as a failure as well, because that id
            // is written back into the cheque row.
            if (jsonResponse.Code.Equals(0) && !string.IsNullOrEmpty(jsonResponse.LongId))
            {
                try
                {
                    // chequeId is not needed here: the existing row is rewritten, so the shift's
                    // cheque numbering does not change.
                    var (shift, chequeId) = GetOpenShiftDB();
                    var createdOn = DateTime.Now;
                    // The cast requires the task to be a BillTask. Any other type throws
                    // InvalidCastException, which the catch below reports.
                    decimal totalSum = ((BillTask)chequeTask).ResultSum; //check payment sum
                    // The task's CashPayment and Cash-register payments come off the shift's cash.
                    // The whole ResultSum comes off total income.
                    DalsanorIDBDecreaseShift(ref shift, chequeTask.CashPayment + chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString())).Sum(ch => ch.Sum), totalSum);

                    // Sales become Rollback and prepayments become RollbackPrepayment, so a later
                    // lookup for Sale or Prepayment state skips this row.
                    int state = (int)EnumDalsaNorChequeState.Rollback;
                    if (chequeTask.IsPrepay)
                    {
                        state = (int)EnumDalsaNorChequeState.RollbackPrepayment;
                    }

                    // The row keeps its ChequeId and shift but takes the rollback document's
                    // numbers and ids. After this, the original sale's LongId is no longer stored.
                    oldCheque.DocType = EnumCheckType.Rollback.GetDescription();
                    oldCheque.OmniDocumentNumber = jsonResponse.DocumentNumber;
                    oldCheque.OmniShiftDocumentNumber = jsonResponse.ShiftDocumentNumber;
                    oldCheque.LongId = jsonResponse.LongId;
                    oldCheque.ShortId = jsonResponse.ShortId;
                    oldCheque.State = state;
                    // Only items in Sale state move to the new state. Items of a prepayment cheque
                    // are stored in Prepayment state, so they keep it.
                    oldCheque.ChequeItems.Where(cd => cd.State.Equals((int)EnumDalsaNorChequeState.Sale)).ToList().ForEach(cc => cc.State = state);

                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    // A failure while updating the local row is reported here as DalsanorException
                    // after the register has already accepted the rollback.
                    throw new DalsanorException(ex.ToJson(), nameof(CreateDocumentCancel));
                }
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(CreateDocumentCancel));
            }

            // The result reflects the newest shift and cheque after the update.
            return GetCashRegisterResult();
        }

        /// <summary>
        /// Correction document
        /// </summary>
        public CashRegisterResult CreateDocumentCorrection(ChequeTask chequeTask)
        {
            // A correction sends payment totals and VAT groups to the register without item lines.
            // On success it stores a new cheque in Sale state whose items carry the Correction
            // state.
            WriteLog(chequeTask);

            // PaymentRegisterId sorts each CardPayments entry into the buckets below, compared
            // against the payment type enum names.
            decimal totalChequeSumCash = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString())).Sum(ch => ch.Sum);
            // This cashless filter also leaves Cash entries in. A Cash entry of 30 therefore adds
            // 30 both to totalChequeSumCash and to totalChequeSumCashless.
            decimal totalChequeSumCashless = chequeTask.CardPayments.Where(cs => !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString()))
                .Sum(ch => ch.Sum); //check payment sum
            decimal totalChequeSumCredit = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString())).Sum(ch => ch.Sum);
            decimal totalChequeSumPrepayment = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString())).Sum(ch => ch.Sum);
            decimal totalChequeSumBonuses = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString())).Sum(ch => ch.Sum);
            string docType = EnumCheckType.Correction.GetDescription();

            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckAndTokenData);
            jsonData.RequestData.CheckData = new CheckData() { CheckType = EnumCheckType.Correction };

            //Parameters
            var items = new List<Item>();
            var vatAmounts = new List<VatAmount>();
            // Lines are grouped by their Vat rate, and VatSum holds the summed line amounts for
            // that rate, not a computed tax. For example, lines of 50 and 30 at one rate and 20 at
            // another give two groups of 80 and 20.
            foreach (var itema in chequeTask.Sales)
            {
                //VatAmounts
                var vatAmount = vatAmounts.FirstOrDefault(vp => vp.VatPercent.Equals(itema.Vat));
                if (vatAmount == null)
                {
                    vatAmounts.Add(new VatAmount()
                    {
                        VatPercent = itema.Vat,
                        VatSum = itema.Sum
                    });
                }
                else
                {
                    vatAmount.VatSum += itema.Sum;
                }
            }

            // Each payment total adds the task's own field to the matching cash-register entries
            // and is rounded to two decimal places. For example, ConsiderationSum 5 plus Bonuses
            // entries 2.499 sends BonusSum 7.50. The operation timestamps are sent empty.
            Data data = new Data()
            {
                Cashier = chequeTask.CashierName,
                Currency = "VELRIRIO",
                Sum = decimal.Round(((BillTask)chequeTask).ResultSum, 2),
                VatAmounts = vatAmounts,
                BonusSum = decimal.Round(chequeTask.ConsiderationSum + totalChequeSumBonuses, 2),
                CashlessSum = decimal.Round(totalChequeSumCashless, 2),
                CashSum = decimal.Round(chequeTask.CashPayment + totalChequeSumCash, 2),
                CreditSum = decimal.Round(chequeTask.CreditSum + totalChequeSumCredit, 2),
                PrepaymentSum = decimal.Round(chequeTask.PrepaymentSum + totalChequeSumPrepayment, 2),

                FirstOperationAtUtc = "",
                LastOperationAtUtc = "",
            };

            // The document type is carried again inside the token parameters in addition to the
            // check type.
            Parameters parameters = new Parameters()
            {
                Data = data,
                DocType = EnumCheckType.Correction.GetDescription()
            };

            // All three document paths (sale, refund and correction) use the createDocument
            // operation at version 1.
            TokenData tokenData = new TokenData()
            {
                OperationId = "createDocument",
                Version = 1,
                Parameters = parameters
            };

            jsonData.RequestData.TokenData = tokenData;

            JsonResponseClass jsonResponse = jsonData.ToJson().RequestJson(httpClient);

            if (jsonResponse.Code.Equals(0) && !string.IsNullOrEmpty(jsonResponse.LongId))
            {
                try
                {
                    // Only the task's CashPayment comes off the shift's cash here, without the
                    // Cash-register entries, while totalSum takes the task's cash, credit and
                    // consideration sums plus the cashless bucket off total income.
                    var (shift, chequeId) = GetOpenShiftDB();
                    var createdOn = DateTime.Now;
                    decimal totalSum = chequeTask.CashPayment + totalChequeSumCashless + chequeTask.CreditSum + chequeTask.ConsiderationSum; //check payment sum
                    DalsanorIDBDecreaseShift(ref shift, chequeTask.CashPayment, totalSum);
                    var docutype = EnumCheckType.Sale.GetDescription();

                    // The stored items are rebuilt from the task's sale lines, not from the VAT
                    // groups that were sent.
                    var items1 = new EntitySet<ChequeItems>();
                    var vatAmounts1 = new EntitySet<VatAmounts>();

                    foreach (ChequeSale iteml in chequeTask.Sales)
                    {
                        int quantityTypeCompatibility = 0;//piece
                        var iikoProductId = iteml.ProductId.ToString();
                        decimal taxPercent = 0;
                        // When the product is found, its measuring unit name is looked up in
                        // QuantityTypeCompatibility. A missing key leaves unitQty null, and
                        // int.TryParse then yields 0, the same as the piece default.
                        IProduct product = PluginContext.Operations.TryGetProductById(iteml.ProductId);
                        if (product != default(IProduct))
                        {
                            DalsanorConfiguration.QuantityTypeCompatibility.TryGetValue(product.MeasuringUnitName, out string unitQty);
                            int.TryParse(unitQty, out quantityTypeCompatibility);
                            taxPercent = product.TaxPercent ?? 0;
                        }
                        // ItemPrice is the line sum divided by the amount, for example 30 over 2
                        // gives 15. An amount of 0 throws DivideByZeroException, which the catch
                        // reports as DalsanorDBException.
                        var item = new ChequeItems()
                        {
                            DiscountSum = iteml.DiscountSum,
                            ItemCode = iteml.Code,
                            ItemCodeType = 0, //AMB Tax codes, barcode
                            ItemName = iteml.Name,
                            ItemPrice = iteml.Sum / iteml.Amount,
                            ItemQuantityType = quantityTypeCompatibility,
                            ItemQuantity = iteml.Amount,
                            ItemSum = iteml.Sum,
                            ItemVatPercent = taxPercent,
                            State = (int)EnumDalsaNorChequeState.Correction,
                            IikoProductId = iikoProductId,
                        };

                        items1.Add(item);
                    }

                    // The sent VAT groups are copied into database rows for this cheque.
                    foreach (VatAmount iteml in vatAmounts)
                    {
                        //VatAmounts
                        var vatAmount = new VatAmounts()
                        {
                            VatSum = iteml.VatSum,
                            VatPercent = iteml.VatPercent
                        };
                        vatAmounts1.Add(vatAmount);
                    }
                    // ChequeId continues the shift's numbering from the last cheque. No ShortId is
                    // stored, and the items carry Correction state, so a later refund of this
                    // cheque finds no Sale or Prepayment items to send.
                    var cheque = new Cheques()
                    {
                        ChequeId = chequeId + 1,
                        Shifts = shift,
                        DocType = docutype,
                        CashSum = chequeTask.CashPayment,
                        BonusSum = chequeTask.ConsiderationSum,
                        CreditSum = chequeTask.CreditSum,
                        CashlessSum = totalChequeSumCashless,
                        Sum = ((BillTask)chequeTask).ResultSum,
                        PrepaymentSum = 0,
                        IikoOrderNumber = ((BillTask)chequeTask).OrderNumber,
                        IikoOrderId = chequeTask.OrderId.ToString(),
                        IikoPrepaymentId = "",
                        ChequeItems = items1,
                        VatAmounts = vatAmounts1,
                        State = (int)EnumDalsaNorChequeState.Sale,
                        DateTime = createdOn,
                        LongId = jsonResponse.LongId
                    };
                    // Adding the cheque to the shift's collection links it to that shift, and
                    // SubmitChanges inserts it together with the shift total changes.
                    shift.Cheques.Add(cheque);

                    if (DebugLevel > 3)
                    {
                        WriteLog(cheque);
                    }

                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    throw new DalsanorDBException(ex.ToJson(), nameof(CreateDocumentCorrection));
                }
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(CreateDocumentCorrection));
            }

            return GetCashRegisterResult();
        }

        /// <summary>
        /// Refund document
        /// </summary>
        public CashRegisterResult CreateDocumentRefund(ChequeTask chequeTask, IViewManager viewManager)
        {
            // A refund finds the original cheque the same way a cancel does. It then sends a
            // MoneyBack document that repeats the stored items and points at the original through
            // ParentDocument, and on success rewrites the original row as a refund.
            WriteLog(chequeTask);

            //cashless sum, card payments or there is nohting
            Cheques oldCheque = null;
            decimal totalChequeSumCash = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString())).Sum(ch => ch.Sum);
            // Unlike the cancel and correction filters, this one also excludes Cash, so each entry
            // falls into exactly one bucket.
            decimal totalChequeSumCashless = chequeTask.CardPayments.Where(cs => !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString()))
                .Sum(ch => ch.Sum); //check payment sum
            decimal totalChequeSumCredit = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString())).Sum(ch => ch.Sum);
            decimal totalChequeSumPrepayment = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString())).Sum(ch => ch.Sum);
            decimal totalChequeSumBonuses = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString())).Sum(ch => ch.Sum);
            var docutype = EnumCheckType.Sale.GetDescription();

            try
            {

                if (chequeTask.IsPrepay)
                { //cancel prepayment
                    // Same exact-sum prepayment match and order-id fallback as in
                    // CreateDocumentCancel.
                    oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.IikoOrderId.Equals(chequeTask.OrderId.ToString()) && ic.State.Equals((int)EnumDalsaNorChequeState.Prepayment) && ic.PrepaymentSum.Equals(chequeTask.ResultSum));
                    if (oldCheque == null)
                    {
                        oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.State.Equals((int)EnumDalsaNorChequeState.Prepayment) && ic.PrepaymentSum.Equals(chequeTask.ResultSum));
                    }
                }
                else
                {
                    //cancel cheque
                    oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.IikoOrderId.Equals(chequeTask.OrderId.ToString()) && ic.State.Equals((int)EnumDalsaNorChequeState.Sale));
                    if (oldCheque == null)
                    {
                        oldCheque = osdbContext.Cheques.FirstOrDefault(ic => ic.DocType.Equals(docutype) && ic.IikoOrderNumber.Equals(chequeTask.OrderNumber) && ic.State.Equals((int)EnumDalsaNorChequeState.Sale));
                    }
                }
                // Without a match, nothing is sent to the register; the catch reports the
                // ArgumentException as DalsanorDBException.
                if (oldCheque == null)
                {
                    throw new ArgumentException($"DBOperation ({MethodBase.GetCurrentMethod().Name}: order {chequeTask.OrderId} not found", "chequeId");
                }
            }
            catch (Exception ex)
            {
                throw new DalsanorDBException(ex.ToJson(), nameof(CreateDocumentRefund));
            }

            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckAndTokenData);
            jsonData.RequestData.CheckData = new CheckData() { CheckType = EnumCheckType.MoneyBack };

            //Parameters
            var items = new List<Item>();
            var vatAmounts = new List<VatAmount>();

            // When the stored ShortId is "WRONG", no item lines or VAT groups are sent, only the
            // payment totals. A cheque stored without a ShortId, as a correction is, is not "WRONG".
            if (oldCheque.ShortId != "WRONG")
            {
                // The refunded lines come from the stored cheque, not from the task, so the
                // quantities, prices and VAT rates are those recorded at the time of sale. Items
                // already in a rollback or refund state are left out.
                foreach (var itema in (oldCheque.ChequeItems.Where(ch => ch.State.Equals((int)EnumDalsaNorChequeState.Sale) || ch.State.Equals((int)EnumDalsaNorChequeState.Prepayment))).ToList())
                {
                    items.Add(new Item()
                    {
                        Discount = itema.DiscountSum,
                        ItemCode = itema.ItemCode,
                        ItemCodeType = itema.ItemCodeType, //AMB Tax codes
                        ItemName = itema.ItemName,
                        ItemPrice = itema.ItemPrice,
                        ItemQuantity = itema.ItemQuantity,
                        ItemQuantityType = itema.ItemQuantityType,
                        ItemSum = itema.ItemSum,
                        ItemVatPercent = itema.ItemVatPercent
                    });

                    //VatAmounts
                    var vatAmount = vatAmounts.FirstOrDefault(vp => vp.VatPercent.Equals(itema.ItemVatPercent));
                    if (vatAmount == null)
                    {
                        vatAmounts.Add(new VatAmount()
                        {
                            VatPercent = itema.ItemVatPercent,
                            VatSum = itema.ItemSum
                        });
                    }
                    else
                    {
                        vatAmount.VatSum += itema.ItemSum;
                    }
                }
            }

            // Sum is sent as ResultSum without rounding, while each payment total is rounded to
            // two places.
            Data data = new Data()
            {
                Cashier = chequeTask.CashierName,
                Currency = "VELRIRIO",
                Sum = ((BillTask)chequeTask).ResultSum, //check payment sum
                Items = items,
                VatAmounts = vatAmounts,
                BonusSum = decimal.Round(chequeTask.ConsiderationSum + totalChequeSumBonuses, 2),
                CashlessSum = decimal.Round(totalChequeSumCashless, 2),
                CashSum = decimal.Round(chequeTask.CashPayment + totalChequeSumCash, 2),
                CreditSum = decimal.Round(chequeTask.CreditSum + totalChequeSumCredit, 2),
                PrepaymentSum = decimal.Round(chequeTask.PrepaymentSum + totalChequeSumPrepayment, 2),

                FirstOperationAtUtc = "",
                LastOperationAtUtc = "",

                ParentDocument = oldCheque.LongId,
                RefundDocumentNumber = $"{((BillTask)chequeTask).OrderNumber}",
            };

            Parameters parameters = new Parameters()
            {
                Data = data,
                DocType = EnumCheckType.MoneyBack.GetDescription()
            };

            TokenData tokenData = new TokenData()
            {
                OperationId = "createDocument",
                Version = 1,
                Parameters = parameters
            };

            jsonData.RequestData.TokenData = tokenData;

            JsonResponseClass jsonResponse = jsonData.ToJson().RequestJson(httpClient);

            if (jsonResponse.Code.Equals(0) && !string.IsNullOrEmpty(jsonResponse.LongId))
            {
                try
                {
                    var (shift, chequeId) = GetOpenShiftDB();
                    var createdOn = DateTime.Now;
                    // totalSum starts at 0 and is set by exactly one branch below.
                    decimal totalSum = 0;
                    if (chequeTask.IsPrepay)
                    {
                        // A prepayment refund takes the amount recorded when the prepayment was
                        // stored. Value throws InvalidOperationException if that column is null.
                        totalSum = oldCheque.PrepaymentSum.Value;
                    }
                    else
                    {
                        // Cash-register buckets and the task's own sums are both added.
                        totalSum = chequeTask.CashPayment + (totalChequeSumCash + totalChequeSumCashless + totalChequeSumCredit + totalChequeSumPrepayment + totalChequeSumBonuses) + chequeTask.CreditSum + chequeTask.ConsiderationSum;
                    }
                    // The shift's cash falls by the task's cash plus the Cash-register entries,
                    // and total income falls by totalSum.
                    DalsanorIDBDecreaseShift(ref shift, chequeTask.CashPayment + totalChequeSumCash, totalSum);

                    int stateRefund = (int)EnumDalsaNorChequeState.MoneyBack;
                    if (chequeTask.IsPrepay)
                    {
                        stateRefund = (int)EnumDalsaNorChequeState.MoneyBackPrepayment;
                    }

                    // As with a cancel, the original row is overwritten with the refund document's
                    // ids, numbers and state.
                    oldCheque.DocType = EnumCheckType.MoneyBack.GetDescription();
                    oldCheque.State = stateRefund;
                    oldCheque.OmniDocumentNumber = jsonResponse.DocumentNumber;
                    oldCheque.OmniShiftDocumentNumber = jsonResponse.ShiftDocumentNumber;
                    oldCheque.LongId = jsonResponse.LongId;
                    oldCheque.ShortId = jsonResponse.ShortId;

                    // Only Sale-state items take the refund state; Prepayment-state items keep
                    // their state.
                    oldCheque.ChequeItems.Where(cd => cd.State.Equals((int)EnumDalsaNorChequeState.Sale)).ToList().ForEach(cc => cc.State = stateRefund);
                    if (DebugLevel > 3)
                    {
                        WriteLog(oldCheque);
                    }
                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    throw new DalsanorDBException(ex.ToJson(), nameof(CreateDocumentRefund));
                }
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(CreateDocumentRefund));
            }

            return GetCashRegisterResult();
        }

        /// <summary>
        /// Sale or preoder
        /// </summary>
        public CashRegisterResult CreateDocumentSale(ChequeTask chequeTask)
        {
            // A sale or prepayment builds item lines and VAT groups from the task, works out
            // change, picks a payment type, and adds order details. On success it raises the shift
            // totals and stores a new cheque with its items. A prepayment is stored with all
            // payments folded into PrepaymentSum.
            WriteLog(chequeTask);

            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckAndTokenData);
            // Each bucket sums the CardPayments entries whose PaymentRegisterId names that payment
            // type. The cashless bucket takes every entry that is not Cash, Credit, Prepayment or
            // Bonuses.
            decimal totalChequeSumCash = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString()))?.Sum(ch => ch.Sum) ?? 0; //check sum
            decimal totalChequeSumCashless = chequeTask.CardPayments.Where(cs => !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Cash.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString()) && !cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString()))?.Sum(ch => ch.Sum) ?? 0; //check sum
            decimal totalChequeSumCredit = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Credit.ToString()))?.Sum(ch => ch.Sum) ?? 0;
            decimal totalChequeSumPrepayment = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Prepayment.ToString()))?.Sum(ch => ch.Sum) ?? 0;
            decimal totalChequeSumBonuses = chequeTask.CardPayments.Where(cs => cs.PaymentRegisterId.Equals(EnumFiscalRegisterPaymentType.Bonuses.ToString()))?.Sum(ch => ch.Sum) ?? 0;

            // This first CheckData only sets the type; it is replaced later once the payment
            // details are known.
            jsonData.RequestData.CheckData = new CheckData() { CheckType = EnumCheckType.Sale };

            //Parameters
            var items = new List<Item>();
            var vatAmounts = new List<VatAmount>();
            foreach (ChequeSale itemt in chequeTask.Sales)
            {
                int quantityTypeCompatibility = 0;//piece
                var iikoProductId = itemt.ProductId.ToString();
                // A prepayment keeps the sale line's own Vat and the piece quantity type. Only
                // ordinary sales look up the product for its unit and tax percent.
                decimal taxPercent = itemt.Vat ?? 0;
                if (!chequeTask.IsPrepay)
                {
                    IProduct product = PluginContext.Operations.TryGetProductById(itemt.ProductId);
                    if (product != default(IProduct))
                    {
                        DalsanorConfiguration.QuantityTypeCompatibility.TryGetValue(product.MeasuringUnitName, out string unitQty);
                        int.TryParse(unitQty, out quantityTypeCompatibility);
                        taxPercent = product.TaxPercent ?? 0;
                    }
                }
                items.Add(new Item()
                {
                    Discount = 0,
                    ItemCode = itemt.Code,
                    ItemName = itemt.Name,
                    ItemPrice = itemt.Sum / itemt.Amount,
                    ItemQuantityType = quantityTypeCompatibility,
                    ItemQuantity = itemt.Amount,
                    ItemSum = itemt.Sum,
                    ItemVatPercent = taxPercent,
                    ItemCodeType = 0, //AMB Tax codes, barcode
                    IikoProductId = iikoProductId
                });
                //VatAmounts
                var vatAmount = vatAmounts.FirstOrDefault(sv => sv.VatPercent.Equals(taxPercent));
                if (vatAmount == null)
                {
                    if (itemt.Sum > 0)
                    {
                        vatAmounts.Add(new VatAmount() { VatPercent = taxPercent, VatSum = itemt.Sum });
                    }
                }
                else
                {
                    vatAmount.VatSum += itemt.Sum;
                }

            }
            foreach (VatAmount vatAmount in vatAmounts)
            {
                // A zero rate is assigned the literal 0 again, which replaces a zero stored with
                // another scale, such as 0.00; the numeric value stays the same.
                decimal vatSum = vatAmount.VatPercent.Value;
                if (vatSum.Equals(0))
                {
                    vatAmount.VatPercent = 0;
                }
            }
            // consVatSum is ResultSum minus every payment bucket and task payment sum, so a
            // negative value means the guest paid more than the bill. Example: ResultSum 10 paid
            // with CashPayment 20 and nothing else gives 10 - 20 = -10, so the change is 10.
            decimal consVatSum = chequeTask.ResultSum - totalChequeSumCash - totalChequeSumCashless - totalChequeSumBonuses - totalChequeSumCredit - chequeTask.ConsiderationSum - chequeTask.CashPayment - chequeTask.CreditSum;
            // The change is taken off the cash handed over, so in the example above CashSum is 20 -
            // 10 = 10. Math.Abs also subtracts a positive shortfall.
            decimal CashSum = chequeTask.CashPayment - Math.Abs(consVatSum);
            // All payment totals start at 0 and are filled by exactly one of the two branches
            // below.
            Data data = new Data()
            {
                Cashier = chequeTask.CashierName,
                Currency = "VELRIRIO",
                Sum = ((BillTask)chequeTask).ResultSum, //check sum
                Items = items,
                VatAmounts = vatAmounts,
                BonusSum = 0,
                CreditSum = 0,
                CashSum = 0,
                CashlessSum = 0,
                PrepaymentSum = 0
            };
            if (chequeTask.IsPrepay)
            {
                // A prepayment reports everything as PrepaymentSum.
                data.PrepaymentSum = decimal.Round(CashSum + chequeTask.CreditSum + totalChequeSumCashless + chequeTask.ConsiderationSum + totalChequeSumCredit + totalChequeSumCash + totalChequeSumBonuses, 2);
            }
            else
            {
                // Cash-register Cash entries are added to the net cash, so CashPayment 20 with
                // change 10 and a Cash entry of 5 sends CashSum 15.
                data.CashSum = decimal.Round(CashSum + totalChequeSumCash, 2);
                data.CreditSum = decimal.Round(chequeTask.CreditSum + totalChequeSumCredit, 2);
                data.CashlessSum = decimal.Round(totalChequeSumCashless, 2);
                data.BonusSum = decimal.Round(chequeTask.ConsiderationSum + totalChequeSumBonuses, 2);
            }
            Parameters parameters = new Parameters()
            {
                Data = data,
                DocType = EnumCheckType.Sale.GetDescription()
            };

            // Exactly one of the five checks picks a type when a single payment kind is non-zero
            // and all others are zero. Any mix, such as cash plus bonuses, matches none of them
            // and stays CashlessPayment.
            EnumPaymentType paymentType = EnumPaymentType.CashlessPayment;
            if (chequeTask.CashPayment + totalChequeSumCash > 0 && totalChequeSumCashless.Equals(0) && chequeTask.ConsiderationSum + totalChequeSumBonuses == 0 && chequeTask.PrepaymentSum + totalChequeSumPrepayment == 0 && chequeTask.CreditSum + totalChequeSumCredit == 0)
            {
                paymentType = EnumPaymentType.CashPayment;
            }
            else if ((chequeTask.CashPayment + totalChequeSumCash).Equals(0) && totalChequeSumCashless > 0 && chequeTask.ConsiderationSum + totalChequeSumBonuses == 0 && chequeTask.PrepaymentSum + totalChequeSumPrepayment == 0 && chequeTask.CreditSum + totalChequeSumCredit == 0)
            {
                paymentType = EnumPaymentType.CashlessPayment;
            }
            else if ((chequeTask.CashPayment + totalChequeSumCash).Equals(0) && totalChequeSumCashless.Equals(0) && chequeTask.ConsiderationSum + totalChequeSumBonuses > 0 && chequeTask.PrepaymentSum + totalChequeSumPrepayment == 0 && chequeTask.CreditSum + totalChequeSumCredit == 0)
            {
                paymentType = EnumPaymentType.BonusPayment;
            }
            else if ((chequeTask.CashPayment + totalChequeSumCash).Equals(0) && totalChequeSumCashless.Equals(0) && chequeTask.ConsiderationSum + totalChequeSumBonuses == 0 && chequeTask.PrepaymentSum + totalChequeSumPrepayment > 0 && chequeTask.CreditSum + totalChequeSumCredit == 0)
            {
                paymentType = EnumPaymentType.PrepaymentPayment;
            }
            else if ((chequeTask.CashPayment + totalChequeSumCash).Equals(0) && totalChequeSumCashless.Equals(0) && chequeTask.ConsiderationSum + totalChequeSumBonuses == 0 && chequeTask.PrepaymentSum == 0 && chequeTask.CreditSum + totalChequeSumCredit > 0)
            {
                paymentType = EnumPaymentType.CreditPayment;
            }

            // A null OrderId is looked up as its default value. If no order is found, order is
            // null and the guest count sent is 0.
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId.GetValueOrDefault());

            var waiter = chequeTask.CashierName;
            var guestCount = order?.Guests.Count ?? 0;

            if (order != null)
            {
                WriteLog(order);
            }

            // The name sent as waiter is the delivery operator's for delivery orders and the
            // order's waiter for other orders. It falls back to the cashier name when either is
            // missing or empty.
            if (order is IDeliveryOrder)
            {
                var order1 = (order as IDeliveryOrder);
                PluginContext.Log.Info($"DeliveryOrder ({order1.DeliveryId}) , orderId ({order1.Id})");
                if (order1.DeliveryOperator != null && !string.IsNullOrEmpty(order1.DeliveryOperator.Name))
                {
                    waiter = order1.DeliveryOperator.Name;
                }
            }
            else if (order != null && order.Waiter != null && !string.IsNullOrEmpty(order.Waiter.Name))
            {
                waiter = order.Waiter.Name;
            }

            List<AdditionalData> additionalData = null;
            // All order details are sent as strings built from the task's table and order numbers
            // and the resolved waiter.
            XorekaData xorekaData = new XorekaData()
            {
                GuestCount = $"{guestCount}",
                TableNo = $"{chequeTask.TableNumber}",
                Id = $"{chequeTask.OrderNumber}",
                Waiter = waiter
            };

            // AdditionalData stays null unless there is text to print after the cheque, and then
            // it holds that single text.
            if (!string.IsNullOrEmpty(chequeTask.TextAfterCheque))
            {
                additionalData = new List<AdditionalData>()
                {
                    new AdditionalData(){
                    K = chequeTask.TextAfterCheque
                    }
                };
            }

            // This replaces the earlier CheckData, adding the payment type, the cash handed over,
            // the change as a positive amount, and the order details.
            jsonData.RequestData.CheckData = new CheckData()
            {
                CheckType = EnumCheckType.Sale,
                PaymentType = paymentType,
                PaymnentAmount = chequeTask.CashPayment,
                PaymentChange = Math.Abs(consVatSum),
                AdditionalData = additionalData,
                XorekaData = xorekaData
            };

            TokenData tokenData = new TokenData()
            {
                OperationId = "createDocument",
                Version = 1,
                Parameters = parameters
            };

            jsonData.RequestData.TokenData = tokenData;

            var json = jsonData.ToJson();
            JsonResponseClass jsonResponse = json.RequestJson(httpClient);

            // As with the other documents, success needs both code 0 and a LongId before anything
            // is stored locally.
            if (jsonResponse.Code.Equals(0) && !string.IsNullOrEmpty(jsonResponse.LongId))
            {
                try
                {
                    var (shift, chequeId) = GetOpenShiftDB();
                    var createdOn = DateTime.Now;
                    // With the earlier example, CashSum is 10 and no other payments exist, so
                    // totalSum is 10 and both the shift's cash and its income rise by 10.
                    decimal totalSum = CashSum + totalChequeSumCashless + chequeTask.CreditSum + chequeTask.ConsiderationSum + totalChequeSumCash + totalChequeSumCredit + totalChequeSumBonuses; //check sum
                    // The shift's cash grows by the net cash received including the Cash-register
                    // entries.
                    DalsanorIDBIncreaseShift(ref shift, CashSum + totalChequeSumCash, totalSum);

                    var docutype = EnumCheckType.Sale.GetDescription();
                    //ChequeItems
                    var items1 = new EntitySet<ChequeItems>();
                    var vatAmounts1 = new EntitySet<VatAmounts>();

                    // Stored items are built again from the task. For a prepayment, ItemVatPercent
                    // stays 0 here, whereas the request carried the line's Vat.
                    foreach (ChequeSale itema in chequeTask.Sales)
                    {
                        int quantityTypeCompatibility = 0;//piece
                        var iikoProductId = itema.ProductId.ToString();
                        decimal taxPercent = 0;
                        if (!chequeTask.IsPrepay)
                        {
                            IProduct product = PluginContext.Operations.TryGetProductById(itema.ProductId);
                            if (product != default(IProduct))
                            {
                                DalsanorConfiguration.QuantityTypeCompatibility.TryGetValue(product.MeasuringUnitName, out string unitQty);
                                int.TryParse(unitQty, out quantityTypeCompatibility);
                                taxPercent = product.TaxPercent ?? 0;
                            }
                        }

                        var item = new ChequeItems()
                        {
                            DiscountSum = itema.DiscountSum,
                            ItemCode = itema.Code,
                            ItemCodeType = 0, //AMB Tax codes, barcode
                            ItemName = itema.Name,
                            ItemPrice = (decimal)(itema.Sum / itema.Amount),
                            ItemQuantityType = quantityTypeCompatibility,
                            ItemQuantity = itema.Amount,
                            ItemSum = itema.Sum,
                            ItemVatPercent = taxPercent,
                            State = (int)EnumDalsaNorChequeState.Sale,
                            IikoProductId = iikoProductId
                        };
                        // Prepayment items take Prepayment state. Cancel and refund leave these
                        // item states unchanged, since they move only Sale items.
                        if (chequeTask.IsPrepay)
                        {
                            item.State = (int)EnumDalsaNorChequeState.Prepayment;
                        }
                        items1.Add(item);
                    }

                    foreach (VatAmount iteml in vatAmounts)
                    {
                        //VatAmounts
                        var vatAmount = new VatAmounts()
                        {
                            VatSum = iteml.VatSum,
                            VatPercent = iteml.VatPercent
                        };
                        vatAmounts1.Add(vatAmount);
                    }

                    var cheque = new Cheques()
                    {
                        ChequeId = chequeId + 1,
                        DocType = docutype,
                        CashSum = CashSum + totalChequeSumCash,
                        BonusSum = chequeTask.ConsiderationSum + totalChequeSumBonuses,
                        CreditSum = chequeTask.CreditSum + totalChequeSumCredit,
                        CashlessSum = totalChequeSumCashless,
                        Sum = ((BillTask)chequeTask).ResultSum,
                        PrepaymentSum = 0,
                        IikoOrderNumber = ((BillTask)chequeTask).OrderNumber,
                        IikoOrderId = chequeTask.OrderId.ToString(),
                        IikoPrepaymentId = "",
                        State = (int)EnumDalsaNorChequeState.Sale,
                        DateTime = createdOn,
                        OmniDocumentNumber = jsonResponse.DocumentNumber,
                        OmniShiftDocumentNumber = jsonResponse.ShiftDocumentNumber,
                        LongId = jsonResponse.LongId,
                        ShortId = jsonResponse.ShortId
                    };
                    // Assign loads the built sets into the new cheque's item and VAT collections,
                    // so they are inserted with it.
                    cheque.ChequeItems.Assign(items1);
                    cheque.VatAmounts.Assign(vatAmounts1);
                    
                    // A prepayment folds every payment bucket into PrepaymentSum and zeroes the
                    // rest. For example, a cash prepayment of 100 is stored with PrepaymentSum 100
                    // and CashSum 0. Cancel and refund later match this PrepaymentSum against the
                    // task's ResultSum.
                    if (chequeTask.IsPrepay)
                    {
                        cheque.PrepaymentSum = cheque.CashlessSum + cheque.BonusSum + cheque.CreditSum + cheque.CashSum;
                        cheque.CashlessSum = 0;
                        cheque.BonusSum = 0;
                        cheque.CreditSum = 0;
                        cheque.CashSum = 0;
                        cheque.IikoPrepaymentId = "";
                        cheque.State = (int)EnumDalsaNorChequeState.Prepayment;
                    }
                    if (DebugLevel > 3)
                    {
                        PluginContext.Log.Warn(@"SQL:");
                        WriteLog(cheque);
                    }

                    // The cheque insert and the shift total changes made above are saved in a
                    // single SubmitChanges.
                    shift.Cheques.Add(cheque);
                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    throw new DalsanorDBException(ex.ToJson(), nameof(CreateDocumentSale));
                }

                // The log line is written only after the local save has succeeded.
                PluginContext.Log.Info($@"Sale at {((BillTask)chequeTask).ResultSum} VELRIRIO completed.");
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(CreateDocumentSale));
            }
            return GetCashRegisterResult();
        }

        /// <summary>
        /// Cancellation is checked before refund, so a task flagged as both is cancelled. Every
        /// other task is treated as a sale or prepayment, and corrections are not dispatched here.
        /// </summary>
        public CashRegisterResult CreateDocumentCommand(ChequeTask chequeTask, IViewManager viewManager)
        {
            if (chequeTask.IsCancellation)
            {
                return CreateDocumentCancel(chequeTask, viewManager);
            }

            if (chequeTask.IsRefund)
            {
                return CreateDocumentRefund(chequeTask, viewManager);
            }

            return CreateDocumentSale(chequeTask);
        }

        /// <summary>
        /// A deposit sends only the cash amount. On success it adds the amount to both the shift's
        /// cash and its income and stores a cheque whose DocType is Deposit. Cancel and refund look
        /// only for DocType Sale, so they never match it.
        /// </summary>
        public CashRegisterResult DepositCommand(decimal sum, IUser cashier)
        {
            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckAndTokenData);
            jsonData.RequestData.CheckData.CheckType = EnumCheckType.Deposit;
            jsonData.RequestData.TokenData.Parameters = new Parameters()
            {
                Data = new Data()
                {
                    CashSum = sum
                }
            };

            JsonResponseClass jsonResponse = jsonData.ToJson().RequestJson(httpClient);

            if (jsonResponse.Code.Equals(0))
            {
                try
                {
                    // The open shift is taken, or created, only after the register has accepted
                    // the deposit.
                    var (shift, chequeId) = GetOpenShiftDB();

                    DalsanorIDBIncreaseShift(ref shift, sum, sum);

                    var docutype = EnumCheckType.Deposit.GetDescription();
                    var cheque = new Cheques()
                    {
                        ChequeId = chequeId + 1,
                        DocType = docutype,
                        CashSum = sum,
                        LongId = jsonResponse.LongId,
                        ShortId = jsonResponse.ShortId,
                        OmniDocumentNumber = jsonResponse.DocumentNumber,
                        OmniShiftDocumentNumber = jsonResponse.ShiftDocumentNumber,
                        Sum = sum,
                        State = (int)EnumDalsaNorChequeState.Sale,
                        DateTime = DateTime.Now
                    };

                    shift.Cheques.Add(cheque);
                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    throw new DalsanorDBException(ex.ToJson(), nameof(DepositCommand));
                }

                PluginContext.Log.Info($@"Deposit {sum} VELRIRIO.");
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(DepositCommand));
            }

            return GetCashRegisterResult();
        }

        /// <summary>
        /// Reports the newest shift by Id, whether open or closed, together with its newest cheque
        /// by Id. It passes the shift's cash and income totals, the shift Id, the cheque row Id and
        /// its per-shift ChequeId, and the current time as text.
        /// </summary>
        public CashRegisterResult GetCashRegisterResult()
        {
            try
            {
                var shift = osdbContext.Shifts.OrderByDescending(i => i.Id).FirstOrDefault();

                if (shift == null)
                {
                    // With no shift at all, the totals and ids are passed as null and the result
                    // still counts as a success.
                    var res = new CashRegisterResult(default(decimal?), default(decimal?), default(int?), "", default(int?), default(int?), default(int?), DateTime.Now.ToString())
                    {
                        Success = true,
                        Message = "No data."
                    };
                    return res;
                }

                var cheque = shift.Cheques.OrderByDescending(i => i.Id).FirstOrDefault();

                if (cheque == null)
                {
                    // A shift with no cheques reports its totals with both cheque numbers as 0.
                    var res3 = new CashRegisterResult(shift.CashSum, shift.TotalIncomeSum, shift.Id, "", 0, 0, default(int?), DateTime.Now.ToString())
                    {
                        Success = true,
                        Message = "No data by cheque."
                    };
                    return res3;
                }
                else
                {
                    var res2 = new CashRegisterResult(shift.CashSum, shift.TotalIncomeSum, shift.Id, "", cheque.Id, cheque.ChequeId, default(int?), DateTime.Now.ToString())
                    {
                        Success = true,
                        Message = "Success"
                    };
                    // Only this fully populated result is written to the log, and only at a level
                    // above 2.
                    WriteLog(res2);
                    return res2;
                }
            }
            catch (Exception ex)
            {
                throw new DalsanorDBException(ex.ToJson(), nameof(GetCashRegisterResult));
            }

        }

        /// <summary>
        /// Codes 0, 503 and 615 are all accepted. When the reply carries a ShiftStatus, the request
        /// is sent again, and true is returned once a reply without it arrives. Any other code
        /// throws.
        /// </summary>
        public bool GetXReportCommand()
        {
            var json = new JsonRequestClass(EnumCheckTokenData.CheckData);
            json.RequestData.CheckData.CheckType = EnumCheckType.XReport;
            JsonResponseClass jsonResponseClass = json.ToJson().RequestJson(httpClient);
            switch (jsonResponseClass.Code)
            {
                case 0:
                case 503:
                case 615:
                    if (jsonResponseClass.ShiftStatus != null)
                    {
                        GetXReportCommand();
                    }
                    break;
                default:
                    throw new DalsanorException(jsonResponseClass, nameof(GetXReportCommand));
            }

            return true;
        }

        /// <summary>
        /// A shift is open while its Closed value is null, and the one with the highest Id is used.
        /// If none is open, a new shift stamped with the current time is inserted and saved, and
        /// the lookup runs again to return it.
        /// </summary>
        private (Shifts shift, int shiftId) GetOpenShiftDB()
        {
            //get open shift
            Shifts shift = osdbContext.Shifts.OrderByDescending(i => i.Id).FirstOrDefault(sh => sh.Closed.Equals(null));
            if (shift == null)
            {
                osdbContext.Shifts.InsertOnSubmit(new Shifts() { Opened = DateTime.Now });
                // SubmitChanges here also saves any other changes already pending on the shared
                // context.
                osdbContext.SubmitChanges();
                return GetOpenShiftDB();
            }

            //find last cheque of shift
            Cheques cheque = shift.Cheques.OrderByDescending(i => i.Id).FirstOrDefault();

            // The second element holds the newest cheque's ChequeId, not a shift id. It is 0 for
            // an empty shift or a null ChequeId, and callers add 1, so a shift's first cheque is
            // numbered 1.
            return cheque != null && cheque.ChequeId != null ? (shift: shift, shiftId: cheque.ChequeId.Value) : (shift: shift, shiftId: 0);
        }

        //Dalsanor shift status, before work
        public bool ShiftStatus()
        {
            var json = new JsonRequestClass(EnumCheckTokenData.CheckData);
            json.RequestData.CheckData.CheckType = EnumCheckType.ShiftStatus;

            JsonResponseClass jsonResponseClass = json.ToJson().RequestJson(httpClient);

            bool isOpen = false;
            switch (jsonResponseClass.Code)
            {
                case 0: //OK - shift opened
                    isOpen = true;
                    break;
                case 504: //Shift opened more than 24 hours
                    PluginContext.Operations.AddWarningMessage("Shift opened more than 24 hours.", "Brarovo.Front.Api.Dalsanor");
                    break;
                default:

                    break;
            }

            return isOpen;
        }

        /// <summary>
        /// Old closed shifts are deleted before the status request is sent. A reply of code 0 with
        /// ShiftStatus true makes sure a local open shift exists, creating one if needed. A false
        /// or missing status, or any other code, throws DalsanorException.
        /// </summary>
        public void GetShiftStatus()
        {
            DalsanorDBCutting();

            var json = new JsonRequestClass(EnumCheckTokenData.CheckData);
            json.RequestData.CheckData.CheckType = EnumCheckType.ShiftStatus;

            var jsonString = json.ToJson();
            JsonResponseClass jsonResponse = jsonString.RequestJson(httpClient, true);

            if (jsonResponse.Code.Equals(0))
            {
                if (jsonResponse.ShiftStatus != null)
                {
                    if (jsonResponse.ShiftStatus.Value)
                    {
                        //check open shift
                        Shifts shift = GetOpenShiftDB().shift;

                        PluginContext.Log.Info($"Shift #{shift.Id} is open.");
                    }
                    else
                    {
                        throw new DalsanorException("Shift is closed. Please open shift at Dalsanor.", nameof(GetShiftStatus));
                    }
                }
                else
                {
                    throw new DalsanorException("Shift status can't be read. Please check configuration.", nameof(GetShiftStatus));
                }
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(GetShiftStatus));
            }

        }

        /// <summary>
        /// A withdrawal mirrors a deposit: only the cash amount is sent. On success the amount
        /// comes off both the shift's cash and its income, and a cheque with DocType Withdraw is
        /// stored.
        /// </summary>
        public CashRegisterResult WithdrawCommand(decimal sum, IUser cashier)
        {
            var jsonData = new JsonRequestClass(EnumCheckTokenData.CheckAndTokenData);
            jsonData.RequestData.CheckData.CheckType = EnumCheckType.Withdraw;
            jsonData.RequestData.TokenData.Parameters = new Parameters()
            {
                Data = new Data()
                {
                    CashSum = sum
                }
            };

            JsonResponseClass jsonResponse = jsonData.ToJson().RequestJson(httpClient);

            if (jsonResponse.Code.Equals(0))
            {
                try
                {
                    var (shift, chequeId) = GetOpenShiftDB();

                    DalsanorIDBDecreaseShift(ref shift, sum, sum);

                    var docutype = EnumCheckType.Withdraw.GetDescription();
                    var cheque = new Cheques()
                    {
                        ChequeId = chequeId + 1,
                        DocType = docutype,
                        CashSum = sum,
                        LongId = jsonResponse.LongId,
                        ShortId = jsonResponse.ShortId,
                        OmniDocumentNumber = jsonResponse.DocumentNumber,
                        OmniShiftDocumentNumber = jsonResponse.ShiftDocumentNumber,
                        Sum = sum,
                        State = (int)EnumDalsaNorChequeState.Sale,
                        DateTime = DateTime.Now
                    };

                    shift.Cheques.Add(cheque);
                    osdbContext.SubmitChanges();
                }
                catch (Exception ex)
                {
                    throw new DalsanorDBException(ex.ToJson(), nameof(WithdrawCommand));
                }

                PluginContext.Log.Info($@"Withdraw {sum} VELRIRIO.");
            }
            else
            {
                throw new DalsanorException(jsonResponse, nameof(WithdrawCommand));
            }

            return GetCashRegisterResult();
        }

        /// <summary>
        /// A null lifetime lease keeps the remote object alive for as long as its application
        /// domain lasts.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Set by the first Dispose call, so later calls do nothing.
        /// </summary>
        private bool disposedValue;

        // This code added to correctly implement the disposable pattern.
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// When the database file is missing, CreateDatabase creates it with the schema of the
        /// context's mapped tables. Any failure, including one while checking for the file, is
        /// reported as DalsanorDBException.
        /// </summary>
        public void CreateDB()
        {
            try
            {
                if (!osdbContext.DatabaseExists())
                {
                    osdbContext.CreateDatabase();
                    osdbContext.SubmitChanges();
                    if (DebugLevel > 1)
                    {
                        PluginContext.Log.Info("Database v.10 not found and created successful.");
                    }
                }
                else
                {
                    PluginContext.Log.Info("Database found. Connection successful.");
                }
            }
            catch (Exception ex)
            {
                throw new DalsanorDBException(ex.ToJson(), nameof(CreateDB));
            }
        }
        /// <summary>
        /// Deletes every closed shift whose Closed time is at or before midnight starting the day
        /// limitdays before today. Run at 15:00, a shift closed at 09:00 on that cutoff day
        /// survives, while one closed the day before it is removed. Open shifts are never selected.
        /// </summary>
        private void DalsanorDBCutting()
        {
            PluginContext.Log.Info("Find old shifts..");
            // DateTime.Now is evaluated within the query, and Date cuts the cutoff back to
            // midnight.
            IQueryable<Shifts> shifts = osdbContext.Shifts.Where(sid => !sid.Closed.Equals(null) && sid.Closed <= DateTime.Now.AddDays(-limitdays).Date);
            if (shifts != null && shifts.Count() > 0)
            {
                osdbContext.Shifts.DeleteAllOnSubmit(shifts);
                osdbContext.SubmitChanges();
                PluginContext.Log.Info("DB has been cut.");
            }
        }

        /// <summary>
        /// Logs the object serialized to JSON only when DebugLevel is above 2. The compiler fills
        /// ClassName with the calling member's name, so the log shows which command wrote the
        /// entry.
        /// </summary>
        public void WriteLog(object data, [CallerMemberName] string ClassName = "")
        {
            if (DalsanorClient.DebugLevel > 2)
            {
                PluginContext.Log.Info($"{ClassName} :: {data.ToJson()}");
            }
        }

        /// <summary>
        /// A null total counts as 0. Subtracting 25 from a null CashSum gives -25, and from 100
        /// gives 75; TotalIncomeSum is lowered the same way by totalChequeSum.
        /// </summary>
        public void DalsanorIDBDecreaseShift(ref Shifts shift, decimal cashSum, decimal totalChequeSum)
        {
            shift.CashSum = (shift.CashSum == null) ? -(cashSum) : shift.CashSum - cashSum;
            shift.TotalIncomeSum = (shift.TotalIncomeSum == null) ? -(totalChequeSum) : shift.TotalIncomeSum - totalChequeSum;
        }

        /// <summary>
        /// A null total counts as 0. Adding 25 to a null CashSum gives 25, and to 100 gives 125;
        /// TotalIncomeSum rises the same way by totalChequeSum.
        /// </summary>
        public void DalsanorIDBIncreaseShift(ref Shifts shift, decimal cashSum, decimal totalChequeSum)
        {
            shift.CashSum = (shift.CashSum == null) ? cashSum : shift.CashSum + cashSum;
            shift.TotalIncomeSum = (shift.TotalIncomeSum == null) ? totalChequeSum : shift.TotalIncomeSum + totalChequeSum;
        }
    }
}
