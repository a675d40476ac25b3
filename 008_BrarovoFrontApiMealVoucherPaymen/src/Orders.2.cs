/*
 * Maps the Orders table for LINQ to SQL; [Table()] without a name uses the class name. Each column
 * setter does nothing when the value is unchanged, and otherwise raises PropertyChanging before
 * the write and PropertyChanged after it, which is how the DataContext notices edits. An order
 * belongs to one Shifts row through Id_Shifts and owns Vouchers rows whose Id_Orders points at its
 * Id. The Shifts setter and the attach_Vouchers and detach_Vouchers callbacks keep both ends of
 * each link in step, so links should be changed through the association properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    [Table()]
    public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _Id;

        private Nullable<System.DateTime> _Date;

        private System.Guid _OrderId;

        private Nullable<int> _OrderNumber;

        private Nullable<System.Guid> _BCOrderId;

        private Nullable<decimal> _BCPrice;

        private Nullable<int> _Id_Shifts;

        /// <summary>
        /// Child vouchers, tracked as an EntitySet whose add and remove callbacks are wired in the
        /// constructor.
        /// </summary>
        private EntitySet<Vouchers> _Vouchers;

        /// <summary>
        /// Reference to the parent shift; the default value means nothing has been loaded or
        /// assigned yet, which the Shifts setter checks.
        /// </summary>
        private EntityRef<Shifts> _Shifts;
        public Orders()
        {
            // The callbacks run when a voucher is added to or removed from the set, and they set
            // or clear that voucher's Orders reference.
            this._Vouchers = new EntitySet<Vouchers>(new Action<Vouchers>(this.attach_Vouchers), new Action<Vouchers>(this.detach_Vouchers));
            this._Shifts = default(EntityRef<Shifts>);
        }

        /// <summary>
        /// Identity key generated by the database; AutoSync.OnInsert copies the generated value
        /// back after SubmitChanges inserts the row, so until then Id keeps its default.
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
                // Equal values return early, so rewriting the same Id raises no events and marks
                // nothing as changed.
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_Date", DbType = "DateTime")]
        public Nullable<System.DateTime> Date
        {
            get
            {
                return this._Date;
            }
            set
            {
                // Lifted != on Nullable: null and a value count as different, and two nulls count
                // as equal.
                if ((this._Date != value))
                {
                    this.SendPropertyChanging();
                    this._Date = value;
                    this.SendPropertyChanged("Date");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL")]
        public System.Guid OrderId
        {
            get
            {
                return this._OrderId;
            }
            set
            {
                if ((this._OrderId != value))
                {
                    this.SendPropertyChanging();
                    this._OrderId = value;
                    this.SendPropertyChanged("OrderId");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_OrderNumber", DbType = "Int")]
        public Nullable<int> OrderNumber
        {
            get
            {
                return this._OrderNumber;
            }
            set
            {
                if ((this._OrderNumber != value))
                {
                    this.SendPropertyChanging();
                    this._OrderNumber = value;
                    this.SendPropertyChanged("OrderNumber");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_BCOrderId", DbType = "UniqueIdentifier")]
        public Nullable<System.Guid> BCOrderId
        {
            get
            {
                return this._BCOrderId;
            }
            set
            {
                if ((this._BCOrderId != value))
                {
                    this.SendPropertyChanging();
                    this._BCOrderId = value;
                    this.SendPropertyChanged("BCOrderId");
                }
            }
        }

        /// <summary>
        /// Decimal(10,2) keeps two decimal places and at most eight digits before the point, so the
        /// largest value is 99999999.99.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage = "_BCPrice", DbType = "Decimal(10,2)")]
        public Nullable<decimal> BCPrice
        {
            get
            {
                return this._BCPrice;
            }
            set
            {
                if ((this._BCPrice != value))
                {
                    this.SendPropertyChanging();
                    this._BCPrice = value;
                    this.SendPropertyChanged("BCPrice");
                }
            }
        }

        /// <summary>
        /// Maps to column id_Shifts. Unlike Vouchers.Id_Orders this setter has no guard, and
        /// writing it directly leaves the Shifts reference unchanged.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Name = "id_Shifts", Storage = "_Id_Shifts", DbType = "Int")]
        public Nullable<int> Id_Shifts
        {
            get
            {
                return this._Id_Shifts;
            }
            set
            {
                if ((this._Id_Shifts != value))
                {
                    this.SendPropertyChanging();
                    this._Id_Shifts = value;
                    this.SendPropertyChanged("Id_Shifts");
                }
            }
        }

        /// <summary>
        /// One-to-many link to Vouchers on Id = Id_Orders; DeleteRule CASCADE goes into the schema
        /// when the context creates the database. The setter uses Assign, which replaces the set's
        /// contents.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name = "FK_Orders_Vouchers_01", Storage = "_Vouchers", ThisKey = "Id", OtherKey = "Id_Orders", DeleteRule = "CASCADE")]
        public EntitySet<Vouchers> Vouchers
        {
            get
            {
                return this._Vouchers;
            }
            set
            {
                this._Vouchers.Assign(value);
            }
        }

        /// <summary>
        /// Foreign-key side of the link to Shifts, matching Id_Shifts to Shifts.Id.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name = "FK_Shifts_Orders_01", Storage = "_Shifts", ThisKey = "Id_Shifts", OtherKey = "Id", IsForeignKey = true)]
        public Shifts Shifts
        {
            get
            {
                return this._Shifts.Entity;
            }
            set
            {
                Shifts previousValue = this._Shifts.Entity;
                // Runs when the shift changes, or when nothing has been loaded or assigned yet, so
                // a first assignment of null is still recorded.
                if (((previousValue != value)
                            || (this._Shifts.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Entity is cleared before Remove because Remove calls
                        // Shifts.detach_Orders, which sets this.Shifts to null again. That nested
                        // call then finds null equal to null on an assigned reference and returns
                        // instead of recursing.
                        this._Shifts.Entity = null;
                        previousValue.Orders.Remove(this);
                    }
                    this._Shifts.Entity = value;
                    if ((value != null))
                    {
                        // Entity was set first, so the attach_Orders callback fired by Add assigns
                        // the same shift, finds no change and stops.
                        value.Orders.Add(this);
                        // Copies the shift's current Id into the key column, keeping Id_Shifts and
                        // Shifts in step.
                        this._Id_Shifts = value.Id;
                    }
                    else
                    {
                        // No shift means a null key.
                        this._Id_Shifts = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("Shifts");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every changing event reuses one argument object with an empty property name.
        /// </summary>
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
        /// Called by the set when a voucher is added; the voucher's Orders setter then records this
        /// order and copies Id into the voucher's Id_Orders.
        /// </summary>
        private void attach_Vouchers(Vouchers entity)
        {
            this.SendPropertyChanging();
            entity.Orders = this;
        }

        /// <summary>
        /// Called when a voucher is removed; clearing its Orders reference also sets its Id_Orders
        /// to null.
        /// </summary>
        private void detach_Vouchers(Vouchers entity)
        {
            this.SendPropertyChanging();
            entity.Orders = null;
        }

        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
