using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.FiskalyService.ShiftControl
{
    /// <summary>
    /// A prepayment line booked on a DSFinV-K transaction of a shift (the other side of
    /// Transactions.Prepayments, FK_Prepayments_01).
    /// </summary>
    [Table]
    public class Prepayments : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// The database assigns Id on insert and LINQ to SQL reads it back (AutoSync.OnInsert). A
        /// value set before the insert is not sent.
        /// </summary>
        [Column(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get { return _Id; }
            set
            {
                // The change events fire only when the value really differs, so assigning the same
                // value does not mark the row as changed.
                if (_Id != value)
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_OrderId", DbType = "NVarChar(40)")]
        public string OrderId
        {
            get { return _OrderId; }
            set
            {
                if (_OrderId != value)
                {
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }

        [Column(Storage = "_PrepaymentId", DbType = "NVarChar(40)")]
        public string PrepaymentId
        {
            get { return _PrepaymentId; }
            set
            {
                if (_PrepaymentId != value)
                {
                    this.SendPropertyChanging();
                    this._PrepaymentId = value;
                    this.SendPropertyChanged("PrepaymentId");
                }
            }
        }

        /// <summary>
        /// The binary content is left out of the optimistic concurrency check on update.
        /// </summary>
        [Column(Storage = "_Text", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public Binary Text
        {
            get { return _Text; }
            set
            {
                if (_Text != value)
                {
                    this.SendPropertyChanging();
                    this._Text = value;
                    this.SendPropertyChanged("Text");
                }
            }
        }

        /// <summary>
        /// Null while the prepayment is not attached to a transaction.
        /// </summary>
        [Column(Storage = "_Id_Transactions", DbType = "Int")]
        public int? Id_Transactions
        {
            get { return _Id_Transactions; }
            set
            {
                if (_Id_Transactions != value)
                {
                    this.SendPropertyChanging();
                    this._Id_Transactions = value;
                    this.SendPropertyChanged("Id_Transactions");
                }
            }
        }

        /// <summary>
        /// Keeps both sides in step. The row leaves the old transaction's Prepayments before
        /// joining the new one's, and Id_Transactions follows the new transaction's Id, or becomes
        /// null when cleared.
        /// </summary>
        [Association(Name = "FK_Prepayments_01", Storage = "_Transactions", ThisKey = "Id_Transactions", OtherKey = "Id", IsForeignKey = true)]
        public Transactions Transactions
        {
            get { return this._Transactions.Entity; }
            set
            {
                Transactions previousValue = this._Transactions.Entity;
                // The HasLoadedOrAssignedValue test lets a first assignment run even when it
                // equals the not-yet-loaded value.
                if (previousValue != value || this._Transactions.HasLoadedOrAssignedValue == false)
                {
                    this.SendPropertyChanging();
                    if (previousValue != null)
                    {
                        this._Transactions.Entity = null;
                        previousValue.Prepayments.Remove(this);
                    }
                    this._Transactions.Entity = value;
                    if (value != null)
                    {
                        value.Prepayments.Add(this);
                        // Copies the transaction's Id as it stands at the time of the assignment.
                        this._Id_Transactions = value.Id;
                    }
                    else
                    {
                        this._Id_Transactions = default(int?);
                    }
                    this.SendPropertyChanged("Transactions");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging() { if ((this.PropertyChanging != null)) { this.PropertyChanging(this, emptyChangingEventArgs); } }

        protected virtual void SendPropertyChanged(string propertyName) { if ((this.PropertyChanged != null)) { this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); } }

        private int _Id;

        private string _OrderId;

        private string _PrepaymentId;

        private Binary _Text;

        private int? _Id_Transactions;

        private EntityRef<Transactions> _Transactions;

        /// <summary>
        /// One shared instance serves every SendPropertyChanging call, which never names the
        /// property.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
