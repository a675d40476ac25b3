// Stand-in for the point-of-sale host program's data API (orders, products, users, cheque tasks), written for this
// project: called members only. The interfaces are the host's; the plain classes beside them hold the data a run or a
// test gives (read from JSON by the example, built in code by the tests).
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Security
{
    public partial interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        string TaxpayerId { get; }
    }

    [Serializable]
    public partial class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string Pin { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public partial interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
        string MeasuringUnitName { get; }
    }

    [Serializable]
    public partial class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public string MeasuringUnitName { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public partial interface IGuest
    {
        Guid Id { get; }
        string Name { get; }
    }

    [Serializable]
    public partial class Guest : IGuest
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public partial interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        IUser Waiter { get; }
        IReadOnlyList<IGuest> Guests { get; }
    }

    public partial interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        IUser DeliveryOperator { get; }
    }

    [Serializable]
    public partial class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public User Waiter { get; set; }
        IUser IOrder.Waiter => Waiter;
        public List<Guest> Guests { get; set; } = new List<Guest>();
        IReadOnlyList<IGuest> IOrder.Guests => Guests;
    }

    [Serializable]
    public partial class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; }
        public User DeliveryOperator { get; set; }
        IUser IDeliveryOrder.DeliveryOperator => DeliveryOperator;
    }

    public partial interface ICafeSession
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
    }

    [Serializable]
    public partial class CafeSession : ICafeSession
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? CloseTime { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
    [Serializable]
    public class Contractor
    {
        public Contractor() { }
        public Contractor(string name, string taxpayerId, string phoneNumber) { Name = name; TaxpayerId = taxpayerId; PhoneNumber = phoneNumber; }
        public string Name { get; set; }
        public string TaxpayerId { get; set; }
        public string PhoneNumber { get; set; }
    }

    [Serializable]
    public partial class ChequeSale
    {
        public ChequeSale() { }
        public ChequeSale(string name, string code, decimal? price, decimal? amount, string guestName, string section, decimal? vat,
            decimal? discountSum, decimal? increaseSum, decimal? sum, string taxId)
        {
            Name = name; Code = code; Price = price; Amount = amount; GuestName = guestName; Section = section; Vat = vat;
            DiscountSum = discountSum; IncreaseSum = increaseSum; Sum = sum; TaxId = taxId;
        }
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public string GuestName { get; set; }
        public string Section { get; set; }
        public decimal? Vat { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? Sum { get; set; }
        public string TaxId { get; set; }
        public string Comment { get; set; }
        public string CommodityCode { get; set; }
        public Contractor Contractor { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Increase { get; set; }
        public string GtinCode { get; set; }
        public bool IsTaxable { get; set; }
        public int? ItemCategory { get; set; }
        public Guid ProductId { get; set; }
        public int? TransferType { get; set; }
    }

    [Serializable]
    public partial class ChequeCardPayment
    {
        public string PaymentRegisterId { get; set; }
        public decimal Sum { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public partial class BillTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public string TableNumber { get; set; }
        public decimal ResultSum { get; set; }
        public string CashierName { get; set; }
        public Guid CashierId { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public string TextBeforeCheque { get; set; }
        public string TextAfterCheque { get; set; }
    }

    [Serializable]
    public partial class ChequeTask : BillTask
    {
        public decimal CashPayment { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
        public decimal CreditSum { get; set; }
        public decimal ConsiderationSum { get; set; }
        public decimal PrepaymentSum { get; set; }
        /// <summary>The prepayments a prepayment cheque pays; null on any other cheque.</summary>
        public List<Guid> PrepaymentIds { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
    }
}
