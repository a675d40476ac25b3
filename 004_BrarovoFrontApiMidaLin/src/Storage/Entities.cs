using System;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.MidaLin.Storage
{
    /// <summary>
    /// A card linked to an order for earning points. The points are credited when the order's
    /// cheque is printed (IsProcessed, Sum) and taken back when the order is deleted.
    /// </summary>
    [Table(Name = "BonusItem")]
    public class BonusItem
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public Guid OrderId { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string Card { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string Surname { get; set; }

        [Column(DbType = "UniqueIdentifier NOT NULL")]
        public Guid OrigTransId { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsProcessed { get; set; }

        [Column(DbType = "Decimal(18,2) NOT NULL")]
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// One row of the shift report: a payment with points (IsCredit) or an earning, and whether it
    /// was taken back (IsRefund).
    /// </summary>
    [Table(Name = "ReportItem")]
    public class ReportItem
    {
        [Column(DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert)]
        public int Id { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string Card { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int OrderNumber { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsCredit { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsRefund { get; set; }

        [Column(DbType = "Decimal(18,2) NOT NULL")]
        public decimal Sum { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// An authorization (payment with points or earning) that could not reach the service; it is
    /// sent later with batchLoad under its own transaction id.
    /// </summary>
    [Table(Name = "BatchOperation")]
    public class BatchOperation
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public Guid TransactionId { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Time { get; set; }

        [Column(DbType = "NVarChar(100) NOT NULL")]
        public string Card { get; set; }

        [Column(DbType = "NVarChar(100)")]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(100)")]
        public string Surname { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int OrderNumber { get; set; }

        [Column(DbType = "Decimal(18,2) NOT NULL")]
        public decimal Sum { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsPayment { get; set; }
    }

    /// <summary>
    /// A transaction to be reversed on the service (an earning whose refund could not be sent).
    /// </summary>
    [Table(Name = "ReverseTransaction")]
    public class ReverseTransaction
    {
        [Column(DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public Guid TransactionId { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Time { get; set; }
    }
}
