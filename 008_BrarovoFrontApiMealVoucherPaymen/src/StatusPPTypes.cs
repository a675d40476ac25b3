/*
 * Parses fixed-width text answers from a pinpad into typed objects by reading fields at set
 * character offsets, and builds the same objects from given values when a debug flag is set.
 * Status answers share a constructor chain: StatusPPResultAnswerCode reads the result and message
 * (offsets 0–45), StatusPPHeader adds restaurant and terminal ids (45–69), and the balance and
 * day-total parsers go on from 69. Payment and refund answers instead start with a one-character
 * type before the result fields, so their bodies begin at 46, and StatusPPPayment picks the card
 * or voucher body parser from that type. Variable-length parts are preceded by a count or length
 * field that decides how much text the next list parser receives. Any message shorter than a
 * parser expects makes Substring throw ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin {
    public class CollectDataVouchers {
        public bool CardExist { get; set; }
        public decimal VoucherFullSum { get; set; }
        public int VoucherCount { get; set; }
        public decimal ResultSum { get; set; }
        public decimal FinalCountOfVouchers { get; set; }
        public decimal FinalSum { get; set; }
        public decimal FinalChangeSum { get; set; }
        public decimal FinalAdditionalSum { get; set; }
        public List<string> VoucherCodeList { get; set; }

    }
    /// <summary>
    /// Groups the command and pinpad state of one answer with the parsed body objects defined
    /// below.
    /// </summary>
    public class StatusPPAnswer {
        public EnumCommand PinpadCommand { get; set; }
        public EnumPPStateResponse EnumPPStates { get; set; }
        public StatusPPDayTotal DayTotal { get; set; }
        public StatusPPBalance Balance { get; set; }
        public StatusPPPayment Payment { get; set; }
        public StatusPPRefund Refund { get; set; }
    }
    /// <summary>
    /// Balance answer: after the header come fixed fields up to offset 289, then a four-digit
    /// length and that many characters of receipt rows.
    /// </summary>
    public class StatusPPBalance : StatusPPHeader {
        public StatusPPBalance(string message) : base(message) {
            CardNumber = message.Substring(69, 16);
            NumberOfVouchersAvailiable = Convert.ToInt32(message.Substring(85, 8));
            // The 12-digit amount is in hundredths, so 000000000450 becomes 4.50.
            DisposableSum = Convert.ToInt32(message.Substring(93, 12)) / 100m;
            TransactionTechnology = message.Substring(105, 3);
            EmitentId = message.Substring(108, 8);
            EmitentDescription = message.Substring(116, 24).Trim();
            EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
            // Only F, in either case, means fallback; every other value, including a blank, is
            // read as online.
            AuthType = message.Substring(140, 1).ToUpper().Equals("F") ? EnumAuthType.FallBack : EnumAuthType.Online;
            AuthCode = message.Substring(141, 8);
            TotalAmountOfRechargedVouchers = message.Substring(149, 8).ToInt();
            TotalAmountOfRechargedVouchersSum = message.Substring(157, 12).ToCurrency();
            HeaderClashRow1 = message.Substring(169, 24).Trim();
            HeaderClashRow2 = message.Substring(193, 24).Trim();
            HeaderClashRow3 = message.Substring(217, 24).Trim();
            Line1ClashTrailer = message.Substring(241, 24).Trim();
            Line2ClashTrailer = message.Substring(265, 24).Trim();
            // The four digits at 289 give the length of the row block, so a value of 73 passes
            // characters 293 to 365 to GetList.
            int tmp = message.Substring(289, 4).ToInt();
            ClashRows = StatusPPBalanceClashRow.GetList(message.Substring(293, tmp));
        }
        public string CardNumber { get; set; }
        public int NumberOfVouchersAvailiable { get; set; }
        public decimal DisposableSum { get; set; }
        public string TransactionTechnology { get; set; }
        public string EmitentId { get; set; }
        public string EmitentDescription { get; set; }
        public string EmitentToPrint { get; set; }
        public EnumAuthType AuthType { get; set; }
        public string AuthCode { get; set; }
        public int TotalAmountOfRechargedVouchers { get; set; }
        public decimal TotalAmountOfRechargedVouchersSum { get; set; }
        public string HeaderClashRow1 { get; set; }
        public string HeaderClashRow2 { get; set; }
        public string HeaderClashRow3 { get; set; }
        public string Line1ClashTrailer { get; set; }
        public string Line2ClashTrailer { get; set; }
        public List<StatusPPBalanceClashRow> ClashRows { get; set; }
    }
    public class StatusPPBalanceClashRow {
        public int Length { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Each row starts with a one-digit marker: below 3 means 24 text characters, 3 means 48.
        /// The loop steps 25 (the marker plus 24 characters) and adds 24 more for a 48-character
        /// row. Example: "1" plus 24 characters, then "3" plus 48 (73 in all) gives rows at 0 and
        /// 25, after which i reaches 74 and the loop ends. A non-digit marker skips 25 characters
        /// without adding a row.
        /// </summary>
        public static List<StatusPPBalanceClashRow> GetList(string message) {
            var result = new List<StatusPPBalanceClashRow>();
            for (int i = 0; i < message.Length; i += 25) {
                if (int.TryParse(message.Substring(i, 1), out int tmp)) {
                    result.Add(new StatusPPBalanceClashRow {
                        Length = tmp < 3 ? 24 : 48,
                        Text = message.Substring(i + 1, tmp < 3 ? 24 : 48).Trim()
                    });
                    if (tmp == 3) {
                        i += 24;
                    }
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Day-total answer: a four-digit row count at 69, then that many 84-character rows from 73.
    /// With a count of zero, Rows stays null.
    /// </summary>
    public class StatusPPDayTotal : StatusPPHeader {
        public StatusPPDayTotal(string message) : base(message) {
            int length = Convert.ToInt32(message.Substring(69, 4));
            if (length > 0) {
                // A count of 2 passes 168 characters, offsets 73 to 241.
                Rows = StatusPPDayTotalRows.GetList(message.Substring(73, 84 * length));
            }
        }
        public List<StatusPPDayTotalRows> Rows { get; set; }
    }
    /// <summary>
    /// One 84-character total row: issuer id (0–8), issuer description (8–32), voucher type
    /// (32–40), its description (40–64, kept untrimmed), voucher count (64–72) and amount (72–84).
    /// </summary>
    public class StatusPPDayTotalRows {
        public StatusPPDayTotalRows(string message) {
            EmitentId = message.Substring(0, 8).Trim();
            EmitentDescription = message.Substring(8, 24).Trim();
            // EmitentToPrint is getter-only, so only this constructor can set it.
            EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
            TypoBuno = message.Substring(32, 8);
            TypoBunoDescription = message.Substring(40, 24);
            NumeroBuoni = message.Substring(64, 8).ToInt();
            Price = message.Substring(72, 12).ToCurrency();
        }
        public string EmitentId { get; set; }
        public string EmitentDescription { get; set; }
        public string EmitentToPrint { get; }
        public string TypoBuno { get; set; }
        public string TypoBunoDescription { get; set; }
        public int NumeroBuoni { get; set; }
        public decimal Price { get; set; }
        public static List<StatusPPDayTotalRows> GetList(string message) {
            var result = new List<StatusPPDayTotalRows>();
            // The input is cut into consecutive 84-character slices; a length that is not a
            // multiple of 84 makes the last Substring throw.
            for (int i = 0; i < message.Length; i += 84) {
                result.Add(new StatusPPDayTotalRows(message.Substring(i, 84)));
            }
            return result;
        }
    }
    /// <summary>
    /// Adds the restaurant code (45–61) and terminal id (61–69) to the result fields, so every
    /// status answer body begins at offset 69.
    /// </summary>
    public class StatusPPHeader : StatusPPResultAnswerCode {
        public StatusPPHeader(string message) : base(message) {
            RestuarantCode = message.Substring(45, 16);
            TerminalId = message.Substring(61, 8);
        }
        public string RestuarantCode { get; set; }
        public string TerminalId { get; set; }
    }
    public class StatusPPPayment : StatusPPPaymentRefundPrefix {
        public IStatusPPPayment StatusPPPaymentDetail;
        public StatusPPPayment(string message) : base(message) {
            // The body layout depends on the type character: card answers carry card data and
            // voucher lists, and all other types use the shorter voucher layout.
            if (Type.Equals(EnumPagamentoTypology.Card)) {
                StatusPPPaymentDetail = new StatusPPPaymentElectronic(message);
            }
            else {
                StatusPPPaymentDetail = new StatusPPPaymentVoucher(message);
            }
        }

        //real hand operation
        public StatusPPPayment(decimal sum, decimal voucherSum, Emitent emitent, bool debug) : base(debug) {
            // Without the debug flag, the prefix fields and StatusPPPaymentDetail stay unset. With
            // it, the prefix is marked as a hand voucher operation and the detail is built from
            // the given sums.
            if (debug) {
                StatusPPPaymentDetail = new StatusPPPaymentVoucher(debug, sum, voucherSum, emitent);
            }
        }
    }
    /// <summary>
    /// Card payment body: fixed fields from offset 46, then a counted list of 20-character
    /// denomination entries, the totals, five 24-character receipt lines and a length-prefixed
    /// block of receipt rows.
    /// </summary>
    public class StatusPPPaymentElectronic : IStatusPPPayment {
        public StatusPPPaymentElectronic(string message) {
            DataLength = message.Substring(46, 4).ToInt();
            CardNumber = message.Substring(50, 16);
            NumberOfVouchers = message.Substring(66, 8).ToInt();
            ResultSum = message.Substring(74, 12).ToCurrency();
            ChangeSum = message.Substring(86, 12).ToCurrency();
            IntegrSum = message.Substring(98, 12).ToCurrency();
            // The timestamp is a two-digit year, then month, day, hour, minute and second, parsed
            // with invariant culture; any other form throws FormatException.
            Date = DateTime.ParseExact(message.Substring(110, 12), "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            RestuarantCode = message.Substring(122, 16);
            TerminalId = message.Substring(138, 8);
            CardType = message.Substring(146, 3);
            EmitentId = message.Substring(149, 8);
            EmitentDescription = message.Substring(157, 24).Trim();
            EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
            TypoBuno = message.Substring(181, 8);
            AuthType = message.Substring(189, 1).ToUpper().Equals("F") ? EnumAuthType.FallBack : EnumAuthType.Online;
            AuthCode = message.Substring(190, 8);
            NumeroTagliValoreUtilizzati = message.Substring(198, 4).ToInt();
            // Each denomination entry is 20 characters (an 8-digit count and a 12-digit amount).
            // Example: 2 entries give len 40, the list spans 202 to 242, and skip starts at 242
            // for the totals.
            int len = 20 * NumeroTagliValoreUtilizzati;
            int skip = 202 + len;
            NumeroBuoniUtilizzatiList = NumeroBuoniUtilizzati.GetList(message.Substring(202, len));
            NumeroComplessivoBuoni = message.Substring(skip, 8);
            skip += 8;
            ImportoComplessivoBuoni = message.Substring(skip, 12).ToCurrency();
            skip += 12;
            // Unlike in the balance parser, these receipt lines keep their padding.
            HeaderClashRow1 = message.Substring(skip, 24);
            skip += 24;
            HeaderClashRow2 = message.Substring(skip, 24);
            skip += 24;
            HeaderClashRow3 = message.Substring(skip, 24);
            skip += 24;
            Line1ClashTrailer = message.Substring(skip, 24);
            skip += 24;
            Line2ClashTrailer = message.Substring(skip, 24);
            skip += 24;
            // After the five lines, skip points at a four-digit length, and the rows follow it at
            // skip + 4.
            int tmp = message.Substring(skip, 4).ToInt();
            ClashRows = StatusPPBalanceClashRow.GetList(message.Substring(skip + 4, tmp));
        }
        public string CardNumber { get; set; }
        public int NumberOfVouchers { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ChangeSum { get; set; }
        public decimal IntegrSum { get; set; }
        public DateTime Date { get; set; }
        public string RestuarantCode { get; set; }
        public string TerminalId { get; set; }
        public string CardType { get; set; }
        public string EmitentId { get; set; }
        public string EmitentDescription { get; set; }
        public string EmitentToPrint { get; }
        public string TypoBuno { get; set; }
        public EnumAuthType AuthType { get; set; }
        public string AuthCode { get; set; }
        public int NumeroTagliValoreUtilizzati { get; set; }
        public List<NumeroBuoniUtilizzati> NumeroBuoniUtilizzatiList { get; set; }
        public string NumeroComplessivoBuoni { get; set; }
        public decimal ImportoComplessivoBuoni { get; set; }
        public string HeaderClashRow1 { get; set; }
        public string HeaderClashRow2 { get; set; }
        public string HeaderClashRow3 { get; set; }
        public string Line1ClashTrailer { get; set; }
        public string Line2ClashTrailer { get; set; }
        public List<StatusPPBalanceClashRow> ClashRows { get; set; }
        public int DataLength { get; set; }
    }
    public class NumeroBuoniUtilizzati {
        public decimal VoucherSum { get; set; }
        public int NumeroBuoni { get; set; }
        /// <summary>
        /// Each 20-character chunk gives a count (its first 8 characters) and an amount (its last
        /// 12).
        /// </summary>
        public static List<NumeroBuoniUtilizzati> GetList(string message) {
            var result = new List<NumeroBuoniUtilizzati>();
            var chunckedMessage = new List<string>(ChunksUpto(message, 20).ToList());
            foreach (string s in chunckedMessage) {
                result.Add(new NumeroBuoniUtilizzati {
                    NumeroBuoni = s.Substring(0, 8).ToInt(),
                    VoucherSum = s.Substring(8, 12).ToCurrency()
                });
            }
            return result;
        }
        /// <summary>
        /// Yields slices of maxChunkSize characters, the last one possibly shorter; an empty string
        /// yields nothing.
        /// </summary>
        static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) {
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }
    }

    /// <summary>
    /// Common start of payment and refund answers: one type character, a two-character result, a
    /// three-character second result code and a 40-character message, which puts the body at 46.
    /// Each field sits one character further than in StatusPPResultAnswerCode.
    /// </summary>
    public class StatusPPPaymentRefundPrefix {
        public IStatusPPPayment StatusPPPaymentDetail;
        public StatusPPPaymentRefundPrefix(string message) {
            // Convert.ToByte(char) returns the character's code, not its digit value, so '1'
            // becomes 49 before the cast to the enum.
            Type = (EnumPagamentoTypology) Convert.ToByte(message[0]);
            Result = message.Substring(1, 2);
            ResultGT = message.Substring(3, 3);
            Message = message.Substring(6, 40).Trim();
        }
        /// <summary>
        /// Without the debug flag, all four fields keep their default values.
        /// </summary>
        public StatusPPPaymentRefundPrefix(bool debug = false) {
            if (debug) {
                Type = EnumPagamentoTypology.VoucherHand;
                Result = "00";
                ResultGT = "000";
                Message = "This is hand (maybe debug) operation.";
            }
        }
        public EnumPagamentoTypology Type { get; set; }
        public string Result { get; set; }
        public string ResultGT { get; set; }
        public string Message { get; set; }
    }
    /// <summary>
    /// Voucher payment body, parsed from offsets 46 to 171 or built from sums in debug mode.
    /// </summary>
    public class StatusPPPaymentVoucher : IStatusPPPayment {
        public StatusPPPaymentVoucher(bool debug, decimal sum, decimal voucherSum, Emitent voucherEmitent) {
            if (debug) {
                DataLength = 0;
                ResultSum = voucherSum;
                // Change is what the vouchers cover beyond the sum: vouchers of 10.00 against a
                // sum of 8.00 give 2.00, and a larger sum gives a negative value.
                ChangeSum = voucherSum - sum;
                IntegrSum = 0;
                Date = DateTime.Now;
                RestuarantCode = "0000000000009999";
                TerminalId = "0000000000019999";
                EmitentId = voucherEmitent.Code;
                EmitentDescription = "00000000";
                EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(voucherEmitent.Code);
                TypoBuno = "00000000";
                AuthType = EnumAuthType.Offline;
                AuthCode = "00000000";
            }
        }
        public StatusPPPaymentVoucher(string message) {
            DataLength = message.Substring(46, 4).ToInt();
            ResultSum = message.Substring(50, 12).ToCurrency();
            ChangeSum = message.Substring(62, 12).ToCurrency();
            IntegrSum = message.Substring(74, 12).ToCurrency();
            Date = DateTime.ParseExact(message.Substring(86, 12), "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            RestuarantCode = message.Substring(98, 16);
            TerminalId = message.Substring(114, 8);
            EmitentId = message.Substring(122, 8);
            EmitentDescription = message.Substring(130, 24).Trim();
            EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
            TypoBuno = message.Substring(154, 8);
            AuthType = message.Substring(162, 1).ToUpper().Equals("F") ? EnumAuthType.FallBack : EnumAuthType.Online;
            AuthCode = message.Substring(163, 8);
        }
        public decimal ResultSum { get; set; }
        public decimal ChangeSum { get; set; }
        public decimal IntegrSum { get; set; }
        public DateTime Date { get; set; }
        public string RestuarantCode { get; set; }
        public string TerminalId { get; set; }
        public string EmitentId { get; set; }
        public string EmitentDescription { get; set; }
        public string EmitentToPrint { get; }
        public string TypoBuno { get; set; }
        public EnumAuthType AuthType { get; set; }
        public string AuthCode { get; set; }
        public int DataLength { get; set; }
    }
    /// <summary>
    /// Refund answer, parsed from offsets 46 to 143 or filled with fixed values by the debug
    /// constructors.
    /// </summary>
    public class StatusPPRefund : StatusPPPaymentRefundPrefix {
        public StatusPPRefund(bool debug = false) : base(debug) {
            if (debug) {
                StornoSum = 4.5m;
                Date = DateTime.Now;
                RestuarantCode = "0000000000009999";
                TerminalId = "0000000000019999";
                EmitentId = "SDX";
                EmitentDescription = "00000004";
                EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
                TypoBuno = "00000000";
                AuthType = EnumAuthType.Online;
                AuthCode = "00000000";
            }
        }

        /// <summary>
        /// This is debug constructor special for station logic with stornoSum is shure value
        /// <summary>
        public StatusPPRefund(bool debug, decimal stornoSum) : base(debug) {
            // This constructor fills the fields whatever the value of debug; debug only decides
            // whether the prefix fields are set.
            StornoSum = stornoSum;
            Date = DateTime.Now;
            RestuarantCode = "0000000000009999";
            TerminalId = "0000000000019999";
            EmitentId = "None";
            EmitentDescription = "00000000";
            EmitentToPrint = "None";
            TypoBuno = "00000000";
            AuthType = EnumAuthType.Online;
            AuthCode = "00000000";
        }

        public StatusPPRefund(string message) : base(message) {
            StornoSum = message.Substring(46, 12).ToCurrency();
            Date = DateTime.ParseExact(message.Substring(58, 12), "yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            RestuarantCode = message.Substring(70, 16);
            TerminalId = message.Substring(86, 8);
            EmitentId = message.Substring(94, 8);
            // Unlike the other parsers, this one keeps the padding on the description.
            EmitentDescription = message.Substring(102, 24);
            EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
            TypoBuno = message.Substring(126, 8);
            AuthType = message.Substring(134, 1).ToUpper().Equals("F") ? EnumAuthType.FallBack : EnumAuthType.Online;
            AuthCode = message.Substring(135, 8);
        }
        public decimal StornoSum { get; set; }
        public DateTime Date { get; set; }
        public string RestuarantCode { get; set; }
        public string TerminalId { get; set; }
        public string EmitentId { get; set; }
        public string EmitentDescription { get; set; }
        public string EmitentToPrint { get; }
        public string TypoBuno { get; set; }
        public EnumAuthType AuthType { get; set; }
        public string AuthCode { get; set; }

    }
    /// <summary>
    /// Reads the result code (0–2), the second result code (2–5, trimmed) and the message (5–45,
    /// trimmed) at the start of a status answer.
    /// </summary>
    public class StatusPPResultAnswerCode {
        public StatusPPResultAnswerCode(string message) {
            Result = message.Substring(0, 2);
            ResultGT = message.Substring(2, 3).Trim();
            Message = message.Substring(5, 40).Trim();
        }
        public string Result { get; set; }
        public string ResultGT { get; set; }
        public string Message { get; set; }
    }

    public class VoucherContext {
        public string EmitentCode { get; set; }
        public decimal Value { get; set; }
        public int Count { get; set; }
    }
    public class OrderVouchersData {
    }
}
