/*
 * Maps order data to a SQL database through LINQ to SQL. CaterBookDBContext exposes one Table<T>
 * per entity class, and Orders and OrdersDiscount carry Column and Association attributes that the
 * shared AttributeMappingSource reads. Callers get the context only through GetInstance, which
 * builds one static instance on first use and returns that same object on every later call. Each
 * entity setter raises PropertyChanging before writing its field and PropertyChanged after, which
 * lets the DataContext track edits for SubmitChanges. The association setters and the EntitySet
 * attach/detach callbacks keep both ends of the Orders–OrdersDiscount link and its OrdersId key
 * consistent, whichever end is changed.
 */
namespace Brarovo.Front.CaterBookSQL
{
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.Data;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.ComponentModel;
    using System;

    /// <summary>
    /// All callers share one instance through GetInstance, so the entities it has loaded and the
    /// changes not yet submitted are shared by every caller too.
    /// </summary>
    public class CaterBookDBContext : System.Data.Linq.DataContext
    {
        /// <summary>
        /// Static, so one AttributeMappingSource serves every context built here; it derives the
        /// table, column and association mapping from the attributes on the entity classes.
        /// </summary>
        private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Volatile, so a thread that passes the unlocked null check in GetInstance sees the
        /// reference written inside the lock.
        /// </summary>
        private static volatile CaterBookDBContext _instance;
        /// <summary>
        /// Private lock object guarding creation of _instance; code outside this class cannot lock
        /// on it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The constructors are private, so a context can be created only from inside this class;
        /// GetInstance uses the string overload, which passes the shared mappingSource.
        /// </summary>
        private CaterBookDBContext(string connection) : 
                base(connection, mappingSource)
        {
        }
        
        private CaterBookDBContext(System.Data.IDbConnection connection) : 
                base(connection, mappingSource)
        {
        }
        
        private CaterBookDBContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
                base(connection, mappingSource)
        {
        }
        
        private CaterBookDBContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
                base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Each table property calls GetTable&lt;T&gt;, which returns the context's table for that
        /// entity type. Where a TableAttribute has no Name, as on Orders and OrdersDiscount here,
        /// the table name is the class name.
        /// </summary>
        public System.Data.Linq.Table<Orders> Orders
        {
            get
            {
                return this.GetTable<Orders>();
            }
        }

        public System.Data.Linq.Table<OrdersDiscount> OrdersDiscount
        {
            get
            {
                return this.GetTable<OrdersDiscount>();
            }
        }

        public System.Data.Linq.Table<ProductModifiers> ProductModifiers
        {
            get
            {
                return this.GetTable<ProductModifiers>();
            }
        }

        public System.Data.Linq.Table<Products> Products
        {
            get
            {
                return this.GetTable<Products>();
            }
        }

        public System.Data.Linq.Table<RefundOrders> RefundOrders
        {
            get
            {
                return this.GetTable<RefundOrders>();
            }
        }

        public System.Data.Linq.Table<Shifts> Shifts
        {
            get
            {
                return this.GetTable<Shifts>();
            }
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from each creating a context. The
        /// connection argument is used only on the call that creates the instance; for example,
        /// GetInstance(a) followed by GetInstance(b) returns the context opened with a both times.
        /// </summary>
        public static CaterBookDBContext GetInstance(string connection)
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new CaterBookDBContext(connection);
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Entity for the Orders table; its change events let the DataContext record which rows changed
    /// before SubmitChanges writes them. An order owns many OrdersDiscount and Products rows and
    /// may belong to one Shifts row through ShiftId.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute()]
    public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every PropertyChanging raise, so listeners learn only that this entity is
        /// about to change, not which property.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private int _Id;
        private System.Nullable<System.DateTime> _OpenTime;
        private System.Nullable<System.DateTime> _BillTime;
        private string _OrderId;
        private string _OrderNumber;
        private string _PropertyId;
        private string _BookingId;
        private string _RoomID;
        private string _Arrival;
        private string _Departure;
        private System.Nullable<decimal> _FullSum;
        private System.Nullable<decimal> _ResultSum;
        private System.Nullable<int> _State;
        private System.Nullable<int> _ShiftId;
        /// <summary>
        /// Child collections matched on OrdersId; they are kept in step with each child's
        /// back-reference by the attach and detach callbacks.
        /// </summary>
        private EntitySet<OrdersDiscount> _OrdersDiscount;
        private EntitySet<Products> _Products;
        /// <summary>
        /// Holds the loaded or assigned parent shift; its HasLoadedOrAssignedValue flag decides
        /// whether ShiftId may still be set directly.
        /// </summary>
        private EntityRef<Shifts> _Shifts;

        public Orders()
        {
            // The EntitySet callbacks run when an item is added to or removed from the set, so
            // adding a discount or product here also sets that child's Orders reference.
            _OrdersDiscount = new EntitySet<OrdersDiscount>(new Action<OrdersDiscount>(this.attach_OrdersDiscount), new Action<OrdersDiscount>(this.detach_OrdersDiscount));
            _Products = new EntitySet<Products>(new Action<Products>(this.attach_Products), new Action<Products>(this.detach_Products));
            _Shifts = new EntityRef<Shifts>();
        }

        /// <summary>
        /// Identity key set by the database: IsDbGenerated leaves it out of inserts, and
        /// AutoSync.OnInsert reads the new value back into _Id after the insert, so an unsaved
        /// order has Id 0.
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
                // Equal values return early, so no change events fire and the DataContext records
                // no edit.
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OpenTime", DbType="DateTime")]
        public System.Nullable<System.DateTime> OpenTime
        {
            get
            {
                return this._OpenTime;
            }
            set
            {
                if ((this._OpenTime != value))
                {
                    this.SendPropertyChanging();
                    this._OpenTime = value;
                    this.SendPropertyChanged("OpenTime");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BillTime", DbType="DateTime")]
        public System.Nullable<System.DateTime> BillTime
        {
            get
            {
                return this._BillTime;
            }
            set
            {
                if ((this._BillTime != value))
                {
                    this.SendPropertyChanging();
                    this._BillTime = value;
                    this.SendPropertyChanged("BillTime");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderId", DbType="NVarChar(37)")]
        public string OrderId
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

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrderNumber", DbType="NVarChar(8)")]
        public string OrderNumber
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

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PropertyId", DbType="NVarChar(20)")]
        public string PropertyId
        {
            get
            {
                return this._PropertyId;
            }
            set
            {
                if ((this._PropertyId != value))
                {
                    this.SendPropertyChanging();
                    this._PropertyId = value;
                    this.SendPropertyChanged("PropertyId");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BookingId", DbType="NVarChar(20)")]
        public string BookingId
        {
            get
            {
                return this._BookingId;
            }
            set
            {
                if ((this._BookingId != value))
                {
                    this.SendPropertyChanging();
                    this._BookingId = value;
                    this.SendPropertyChanged("BookingId");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RoomID", DbType="NVarChar(37)")]
        public string RoomID
        {
            get
            {
                return this._RoomID;
            }
            set
            {
                if ((this._RoomID != value))
                {
                    this.SendPropertyChanging();
                    this._RoomID = value;
                    this.SendPropertyChanged("RoomID");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Arrival", DbType="NVarChar(37)")]
        public string Arrival
        {
            get
            {
                return this._Arrival;
            }
            set
            {
                if ((this._Arrival != value))
                {
                    this.SendPropertyChanging();
                    this._Arrival = value;
                    this.SendPropertyChanged("Arrival");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Departure", DbType="NVarChar(37)")]
        public string Departure
        {
            get
            {
                return this._Departure;
            }
            set
            {
                if ((this._Departure != value))
                {
                    this.SendPropertyChanging();
                    this._Departure = value;
                    this.SendPropertyChanged("Departure");
                }
            }
        }

        /// <summary>
        /// Decimal(18,2) stores two decimal places in the database.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FullSum", DbType="Decimal(18,2)")]
        public System.Nullable<decimal> FullSum
        {
            get
            {
                return this._FullSum;
            }
            set
            {
                if ((this._FullSum != value))
                {
                    this.SendPropertyChanging();
                    this._FullSum = value;
                    this.SendPropertyChanged("FullSum");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ResultSum", DbType="Decimal(18,2)")]
        public System.Nullable<decimal> ResultSum
        {
            get
            {
                return this._ResultSum;
            }
            set
            {
                if ((this._ResultSum != value))
                {
                    this.SendPropertyChanging();
                    this._ResultSum = value;
                    this.SendPropertyChanged("ResultSum");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_State", DbType="Int")]
        public System.Nullable<int> State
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

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ShiftId", DbType="Int")]
        public System.Nullable<int> ShiftId
        {
            get
            {
                return this._ShiftId;
            }
            set
            {
                if ((this._ShiftId != value))
                {
                    // Once the Shifts reference has been loaded or assigned, changing the raw key
                    // throws, so the key and the reference cannot disagree; change the Shifts
                    // property instead, which updates _ShiftId itself.
                    if (this._Shifts.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._ShiftId = value;
                    this.SendPropertyChanged("ShiftId");
                }
            }
        }

        /// <summary>
        /// One-to-many link that matches this order's Id against OrdersDiscount.OrdersId. The same
        /// Name on OrdersDiscount.Orders, which is marked IsForeignKey, pairs the two ends.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__OrdersOrdersDiscount", Storage="_OrdersDiscount", ThisKey="Id", OtherKey="OrdersId", DeleteRule="CASCADE")]
        public EntitySet<OrdersDiscount> OrdersDiscount
        {
            get
            {
                return this._OrdersDiscount;
            }
            set
            {
                // Assign replaces the set's contents rather than the EntitySet object, so the
                // attach and detach callbacks wired in the constructor stay in place.
                this._OrdersDiscount.Assign(value);
            }
        }

        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__OrdersProducts", Storage="_Products", ThisKey="Id", OtherKey="OrdersId", DeleteRule="CASCADE")]
        public EntitySet<Products> Products
        {
            get
            {
                return this._Products;
            }
            set
            {
                this._Products.Assign(value);
            }
        }

        /// <summary>
        /// Many-to-one side that matches ShiftId against Shifts.Id; IsForeignKey marks this entity
        /// as the one holding the key column.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__Shifts", Storage="_Shifts", ThisKey="ShiftId", OtherKey="Id", IsForeignKey=true)]
        public Shifts Shifts
        {
            get
            {
                return this._Shifts.Entity;
            }
            set
            {
                Shifts previousValue = this._Shifts.Entity;
                // Proceeds when the shift differs or the reference was never loaded or assigned,
                // so even assigning null to an untouched reference marks it as assigned.
                if (((previousValue != value) 
                            || (this._Shifts.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // The reference is cleared before removal from the old shift's Orders set,
                        // so a callback that assigns null back to this property finds nothing to
                        // change.
                        this._Shifts.Entity = null;
                        previousValue.Orders.Remove(this);
                    }
                    // Stored before the Add, so a callback that assigns this same shift back hits
                    // the equality check and does nothing.
                    this._Shifts.Entity = value;
                    if ((value != null))
                    {
                        value.Orders.Add(this);
                        // Writes the field rather than ShiftId, whose setter would throw now that
                        // the reference is assigned. The key is copied from the shift's current
                        // Id; for example, a shift with Id 7 gives ShiftId 7.
                        this._ShiftId = value.Id;
                    }
                    else
                    {
                        // Removing the shift also clears the key, so the row is saved with a null
                        // ShiftId.
                        this._ShiftId = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("Shifts");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised before each field write; virtual so a subclass can extend the notification.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Builds new args on each call because, unlike PropertyChanging, this event carries the
        /// property name.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// Called by the OrdersDiscount EntitySet when a discount is added; assigning entity.Orders
        /// lets the child's setter record the reference and copy this order's Id into OrdersId.
        /// </summary>
        private void attach_OrdersDiscount(OrdersDiscount entity)
        {
            this.SendPropertyChanging();
            entity.Orders = this;
        }
        
        /// <summary>
        /// Called when a discount leaves the set; assigning null to entity.Orders also resets its
        /// OrdersId to null.
        /// </summary>
        private void detach_OrdersDiscount(OrdersDiscount entity)
        {
            this.SendPropertyChanging();
            entity.Orders = null;
        }
        
        /// <summary>
        /// Same pattern for Products; its Orders setter is what keeps the back-reference and the
        /// key in step.
        /// </summary>
        private void attach_Products(Products entity)
        {
            this.SendPropertyChanging();
            entity.Orders = this;
        }
        
        private void detach_Products(Products entity)
        {
            this.SendPropertyChanging();
            entity.Orders = null;
        }
    }
    
    /// <summary>
    /// Entity for the OrdersDiscount table: a named discount amount that belongs to an order
    /// through OrdersId.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute()]
    public class OrdersDiscount : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private int _Id;
        private string _DiscountName;
        private System.Nullable<decimal> _DiscountSum;

        private System.Nullable<int> _OrdersId;
        private EntityRef<Orders> _Orders;

        public OrdersDiscount()
        {
            // A default EntityRef has no loaded or assigned value. Until the first load or
            // assignment, OrdersId can be set directly, and the first Orders assignment always
            // runs, even when it assigns null.
            this._Orders = default(EntityRef<Orders>);
        }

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

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DiscountName", DbType="NVarChar(37)")]
        public string DiscountName
        {
            get
            {
                return this._DiscountName;
            }
            set
            {
                if ((this._DiscountName != value))
                {
                    this.SendPropertyChanging();
                    this._DiscountName = value;
                    this.SendPropertyChanged("DiscountName");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DiscountSum", DbType="Decimal(18,2)")]
        public System.Nullable<decimal> DiscountSum
        {
            get
            {
                return this._DiscountSum;
            }
            set
            {
                if ((this._DiscountSum != value))
                {
                    this.SendPropertyChanging();
                    this._DiscountSum = value;
                    this.SendPropertyChanged("DiscountSum");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_OrdersId", DbType="Int")]
        public System.Nullable<int> OrdersId
        {
            get
            {
                return this._OrdersId;
            }
            set
            {
                if ((this._OrdersId != value))
                {
                    // Same guard as Orders.ShiftId: after the Orders reference is loaded or
                    // assigned, only the Orders property may change the key.
                    if (this._Orders.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._OrdersId = value;
                    this.SendPropertyChanged("OrdersId");
                }
            }
        }

        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__OrdersOrdersDiscount", Storage="_Orders", ThisKey="OrdersId", OtherKey="Id", IsForeignKey=true)]
        public Orders Orders
        {
            get
            {
                return this._Orders.Entity;
            }
            set
            {
                Orders previousValue = this._Orders.Entity;
                // Trace for moving a discount from order A to order B: A's set drops it, the
                // reference becomes B, B's set gains it, and OrdersId becomes B.Id.
                if (((previousValue != value) 
                            || (this._Orders.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Cleared first, so detach_OrdersDiscount, which assigns null to this
                        // property, finds previousValue already null with a value assigned and
                        // returns without recursing.
                        this._Orders.Entity = null;
                        previousValue.OrdersDiscount.Remove(this);
                    }
                    this._Orders.Entity = value;
                    if ((value != null))
                    {
                        // The Add triggers attach_OrdersDiscount, which assigns this same order to
                        // the property again; because _Orders.Entity is already set, that nested
                        // call stops at the equality check.
                        value.OrdersDiscount.Add(this);
                        // Copied directly to bypass the OrdersId guard; an order that has not been
                        // inserted yet still has Id 0 at this point.
                        this._OrdersId = value.Id;
                    }
                    else
                    {
                        this._OrdersId = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("Orders");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same notification helpers as in Orders, with the shared empty PropertyChanging args.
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
    }
}
