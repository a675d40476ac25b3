/*
 * Maps the Shifts table for LINQ to SQL, with the same change-notifying setters as Orders. A shift
 * owns Orders rows whose Id_Shifts points at its Id. When the Orders set gains or loses an item,
 * attach_Orders and detach_Orders set or clear that order's Shifts reference, and the order's
 * setter keeps its key column in step.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    [Table()]
    public class Shifts : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _Id;

        private System.DateTime _Opened;

        private Nullable<System.DateTime> _Closed;

        private EntitySet<Orders> _Orders;
        public Shifts()
        {
            this._Orders = new EntitySet<Orders>(new Action<Orders>(this.attach_Orders), new Action<Orders>(this.detach_Orders));
        }

        /// <summary>
        /// Identity key generated on insert and copied back by AutoSync.OnInsert; an order linked
        /// before the insert copies whatever Id the shift has at that moment.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Non-nullable, so a shift whose Opened is never set carries DateTime.MinValue into the
        /// NOT NULL column.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Opened", DbType = "DateTime NOT NULL")]
        public System.DateTime Opened
        {
            get
            {
                return this._Opened;
            }
            set
            {
                if ((this._Opened != value))
                {
                    this.SendPropertyChanging();
                    this._Opened = value;
                    this.SendPropertyChanged("Opened");
                }
            }
        }

        /// <summary>
        /// Nullable, so a row may be stored with no closing time.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Closed", DbType = "DateTime")]
        public Nullable<System.DateTime> Closed
        {
            get
            {
                return this._Closed;
            }
            set
            {
                if ((this._Closed != value))
                {
                    this.SendPropertyChanging();
                    this._Closed = value;
                    this.SendPropertyChanged("Closed");
                }
            }
        }

        /// <summary>
        /// Parent side of FK_Shifts_Orders_01; DeleteRule CASCADE goes into the schema when the
        /// context creates the database.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name = "FK_Shifts_Orders_01", Storage = "_Orders", ThisKey = "Id", OtherKey = "Id_Shifts", DeleteRule = "CASCADE")]
        public EntitySet<Orders> Orders
        {
            get
            {
                return this._Orders;
            }
            set
            {
                this._Orders.Assign(value);
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Runs when an order is added to Orders; setting the order's Shifts reference also copies
        /// this Id into its Id_Shifts.
        /// </summary>
        private void attach_Orders(Orders entity)
        {
            this.SendPropertyChanging();
            entity.Shifts = this;
        }

        /// <summary>
        /// Runs when an order leaves Orders; the order's Shifts becomes null and its Id_Shifts is
        /// cleared.
        /// </summary>
        private void detach_Orders(Orders entity)
        {
            this.SendPropertyChanging();
            entity.Shifts = null;
        }

        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
