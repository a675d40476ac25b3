/*
 * Maps the Vouchers table for LINQ to SQL: each row holds amounts, times, text fields and a state
 * code, and links to its Orders row through Id_Orders. Setters skip unchanged values and otherwise
 * raise PropertyChanging and PropertyChanged so the DataContext tracks edits. The Orders property
 * keeps the link consistent on both sides, and once that reference is loaded or assigned,
 * Id_Orders refuses direct changes. A copy constructor builds a new, unlinked voucher from the
 * data columns of another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    [Table()]
    public class Vouchers : INotifyPropertyChanging, INotifyPropertyChanged
    {
        
        private int _Id;
        
        private Nullable<System.DateTime> _DateTime;
        
        private Nullable<System.DateTime> _OfflineDateTime;
        
        private Nullable<System.Guid> _GroupId;
        
        private string _Emitent;
        
        private string _EmitentCode;
        
        private Nullable<int> _Type;

        private string _CardVoucher;
        
        private Nullable<int> _Count;
        
        private Nullable<decimal> _Sum;
        
        private Nullable<decimal> _TotalSum;
        
        private Nullable<decimal> _OfflineSum;
        
        private string _Cashier;
        
        private Nullable<int> _State;
        
        private Nullable<int> _Id_Orders;
        
        /// <summary>
        /// Reference to the parent order; the default value means not loaded or assigned, which
        /// both the Orders and Id_Orders setters check.
        /// </summary>
        private EntityRef<Orders> _Orders;

        public Vouchers()
        {
            // Puts the reference in its unloaded state. The copy constructor does not call this
            // constructor, but its reference starts with the same default.
            this._Orders = default(EntityRef<Orders>);
        }

        /// <summary>
        /// Database-generated identity key, copied back after insert by AutoSync.OnInsert.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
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
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DateTime", DbType="DateTime")]
        public Nullable<System.DateTime> DateTime
        {
            get
            {
                return this._DateTime;
            }
            set
            {
                // Lifted comparison: changing between null and a date counts as a change, and two
                // nulls do not.
                if ((this._DateTime != value))
                {
                    this.SendPropertyChanging();
                    this._DateTime = value;
                    this.SendPropertyChanged("DateTime");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OfflineDateTime", DbType="DateTime")]
        public Nullable<System.DateTime> OfflineDateTime
        {
            get
            {
                return this._OfflineDateTime;
            }
            set
            {
                if ((this._OfflineDateTime != value))
                {
                    this.SendPropertyChanging();
                    this._OfflineDateTime = value;
                    this.SendPropertyChanged("OfflineDateTime");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GroupId", DbType="UniqueIdentifier")]
        public Nullable<System.Guid> GroupId
        {
            get
            {
                return this._GroupId;
            }
            set
            {
                if ((this._GroupId != value))
                {
                    this.SendPropertyChanging();
                    this._GroupId = value;
                    this.SendPropertyChanged("GroupId");
                }
            }
        }
        
        /// <summary>
        /// The column holds at most 200 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Emitent", DbType="NVarChar(200)")]
        public string Emitent
        {
            get
            {
                return this._Emitent;
            }
            set
            {
                // String != compares contents, so assigning an equal string raises no events.
                if ((this._Emitent != value))
                {
                    this.SendPropertyChanging();
                    this._Emitent = value;
                    this.SendPropertyChanged("Emitent");
                }
            }
        }
        
        /// <summary>
        /// The column holds at most 10 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_EmitentCode", DbType="NVarChar(10)")]
        public string EmitentCode
        {
            get
            {
                return this._EmitentCode;
            }
            set
            {
                if ((this._EmitentCode != value))
                {
                    this.SendPropertyChanging();
                    this._EmitentCode = value;
                    this.SendPropertyChanged("EmitentCode");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Type", DbType="Int")]
        public Nullable<int> Type
        {
            get
            {
                return this._Type;
            }
            set
            {
                if ((this._Type != value))
                {
                    this.SendPropertyChanging();
                    this._Type = value;
                    this.SendPropertyChanged("Type");
                }
            }
        }
        
        /// <summary>
        /// The column holds at most 50 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CardVoucher", DbType="NVarChar(50)")]
        public string CardVoucher
        {
            get
            {
                return this._CardVoucher;
            }
            set
            {
                if ((this._CardVoucher != value))
                {
                    this.SendPropertyChanging();
                    this._CardVoucher = value;
                    this.SendPropertyChanged("CardVoucher");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Count", DbType="Int")]
        public Nullable<int> Count
        {
            get
            {
                return this._Count;
            }
            set
            {
                if ((this._Count != value))
                {
                    this.SendPropertyChanging();
                    this._Count = value;
                    this.SendPropertyChanged("Count");
                }
            }
        }
        
        /// <summary>
        /// With Decimal(10,2) there are two decimal places and at most eight integer digits, so the
        /// largest storable amount is 99999999.99.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Sum", DbType="Decimal(10,2)")]
        public Nullable<decimal> Sum
        {
            get
            {
                return this._Sum;
            }
            set
            {
                if ((this._Sum != value))
                {
                    this.SendPropertyChanging();
                    this._Sum = value;
                    this.SendPropertyChanged("Sum");
                }
            }
        }

        /// <summary>
        /// Same Decimal(10,2) range as Sum.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TotalSum", DbType="Decimal(10,2)")]
        public Nullable<decimal> TotalSum
        {
            get
            {
                return this._TotalSum;
            }
            set
            {
                if ((this._TotalSum != value))
                {
                    this.SendPropertyChanging();
                    this._TotalSum = value;
                    this.SendPropertyChanged("TotalSum");
                }
            }
        }
        
        /// <summary>
        /// Same Decimal(10,2) range as Sum.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OfflineSum", DbType="Decimal(10,2)")]
        public Nullable<decimal> OfflineSum
        {
            get
            {
                return this._OfflineSum;
            }
            set
            {
                if ((this._OfflineSum != value))
                {
                    this.SendPropertyChanging();
                    this._OfflineSum = value;
                    this.SendPropertyChanged("OfflineSum");
                }
            }
        }
        
        /// <summary>
        /// The column holds at most 200 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Cashier", DbType="NVarChar(200)")]
        public string Cashier
        {
            get
            {
                return this._Cashier;
            }
            set
            {
                if ((this._Cashier != value))
                {
                    this.SendPropertyChanging();
                    this._Cashier = value;
                    this.SendPropertyChanged("Cashier");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_State", DbType="Int")]
        public Nullable<int> State
        {
            get
            {
                return this._State;
            }
            set
            {
                if ((this._State != value))
                {
                    this.SendPropertyChanging();
                    this._State = value;
                    this.SendPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Maps to column id_Orders. Once the Orders reference has been loaded or assigned,
        /// changing this key directly throws ForeignKeyReferenceAlreadyHasValueException. To move a
        /// voucher, set Orders instead, which updates the key itself.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Name="id_Orders", Storage="_Id_Orders", DbType="Int")]
        public Nullable<int> Id_Orders
        {
            get
            {
                return this._Id_Orders;
            }
            set
            {
                if ((this._Id_Orders != value))
                {
                    if (this._Orders.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._Id_Orders = value;
                    this.SendPropertyChanged("Id_Orders");
                }
            }
        }

        /// <summary>
        /// Foreign-key side of FK_Orders_Vouchers_01, matching Id_Orders to Orders.Id.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Orders_Vouchers_01", Storage="_Orders", ThisKey="Id_Orders", OtherKey="Id", IsForeignKey=true)]
        public Orders Orders
        {
            get
            {
                return this._Orders.Entity;
            }
            set
            {
                Orders previousValue = this._Orders.Entity;
                // Proceeds when the order differs or nothing has been loaded or assigned, so a
                // first null assignment is recorded too.
                if (((previousValue != value) 
                            || (this._Orders.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Entity is cleared before Remove, so the nested set to null from the
                        // detach_Vouchers callback finds no change and returns instead of
                        // recursing.
                        this._Orders.Entity = null;
                        previousValue.Vouchers.Remove(this);
                    }
                    this._Orders.Entity = value;
                    if ((value != null))
                    {
                        // Entity already points at the new order, so the attach_Vouchers callback
                        // fired by Add sets the same order and stops at once.
                        value.Vouchers.Add(this);
                        // Writes the field rather than the Id_Orders property, so the guard
                        // against a loaded reference is not hit; the value is the order's Id at
                        // this moment.
                        this._Id_Orders = value.Id;
                    }
                    else
                    {
                        // Detaching from any order leaves a null key.
                        this._Id_Orders = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("Orders");
                }
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Reuses one empty-name argument object for all changing events.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Copies eleven data columns from voucher through the setters. Id, GroupId, EmitentCode,
        /// Id_Orders and the Orders reference keep their defaults, so the copy belongs to no order
        /// and gets its own Id when inserted. A null voucher throws NullReferenceException on the
        /// first read.
        /// </summary>
        public Vouchers(Vouchers voucher)
        {
            this.DateTime = voucher.DateTime;
            this.OfflineDateTime = voucher.OfflineDateTime;
            this.Sum = voucher.Sum;
            this.State = voucher.State;
            this.TotalSum = voucher.TotalSum;
            this.CardVoucher = voucher.CardVoucher;
            this.Count = voucher.Count;
            this.Emitent = voucher.Emitent;
            this.OfflineSum = voucher.OfflineSum;
            this.Type = voucher.Type;
            this.Cashier = voucher.Cashier;
        }

        /// <summary>
        /// Shared by all instances and built once with an empty property name.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
    }
}
