namespace Brarovo.Front.CaterBookSQL
{
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System;

    /// <summary>
    /// One row per product line of an order (the order's Products), owning its modifier rows.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute()]
    public class Products
    {
        /// <summary>
        /// LINQ to SQL fills these through the Storage names in the association attributes, so
        /// renaming a field means changing its attribute too.
        /// </summary>
        private EntitySet<ProductModifiers> _ProductModifiers;
        private EntityRef<Orders> _Orders;

        public Products()
        {
            // The two callbacks keep both ends in step: a modifier added to this set gets Products
            // set to this row, and a removed one gets Products set to null. Without them, a
            // modifier added here would keep a stale back-reference.
            _ProductModifiers = new EntitySet<ProductModifiers>(entity => entity.Products = this, entity => entity.Products = null);
        }

        /// <summary>
        /// The database assigns Id on insert, and AutoSync.OnInsert reads it back. Until
        /// SubmitChanges has run, this row has no Id for its modifiers' ProductsId to point at.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(37)")]
        public string ProductId { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(60)")]
        public string ItemName { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Decimal(18,4)")]
        public System.Nullable<decimal> ItemQuantity { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(60)")]
        public string ItemMeasuring { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Decimal(18,2)")]
        public System.Nullable<decimal> ItemPrice { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Decimal(18,2)")]
        public System.Nullable<decimal> ItemCost { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Decimal(18,2)")]
        public System.Nullable<decimal> ItemResultSum { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Decimal(18,2)")]
        public System.Nullable<decimal> DiscountSum { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Int")]
        public System.Nullable<int> VAT { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(60)")]
        public string Kitchen { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="Int")]
        public System.Nullable<int> OrdersId { get; set; }

        /// <summary>
        /// Deleting a product row also deletes its modifier rows in the database. The link is this
        /// row's Id matched to ProductModifiers.ProductsId.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_ProductsProductModifiers", Storage="_ProductModifiers", ThisKey="Id", OtherKey="ProductsId", DeleteRule="CASCADE")]
        public EntitySet<ProductModifiers> ProductModifiers
        {
            get { return this._ProductModifiers; }
            // Assign replaces the contents of the existing set, not the set itself, so the attach
            // and detach callbacks from the constructor still run for each entity.
            set { this._ProductModifiers.Assign(value); }
        }

        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__OrdersProducts", Storage="_Orders", ThisKey="OrdersId", OtherKey="Id", IsForeignKey=true)]
        public Orders Orders
        {
            get { return this._Orders.Entity; }
            set
            {
                Orders previousValue = this._Orders.Entity;
                // The HasLoadedOrAssignedValue test lets the first assignment through even when it
                // equals the current value, so the reference is marked as assigned.
                if ((previousValue != value) || (this._Orders.HasLoadedOrAssignedValue == false))
                {
                    if (previousValue != null)
                    {
                        // The reference is cleared before the old order's Products.Remove, so the
                        // old order no longer shows as this row's order while it is being removed.
                        this._Orders.Entity = null;
                        previousValue.Products.Remove(this);
                    }
                    this._Orders.Entity = value;
                    if (value != null)
                    {
                        value.Products.Add(this);
                    }
                    // The foreign-key column follows the reference. It becomes null when the
                    // product is detached from any order.
                    this.OrdersId = value?.Id;
                }
            }
        }
    }

    /// <summary>
    /// One row per cash session (shift) of the terminal; the open shift has no Closed time.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute()]
    public class Shifts
    {
        private EntitySet<Orders> _Orders;

        public Shifts()
        {
            // Same pairing as in Products: an order added to this set gets Shifts set to this row,
            // and a removed one gets it cleared.
            _Orders = new EntitySet<Orders>(entity => entity.Shifts = this, entity => entity.Shifts = null);
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="DateTime")]
        public System.Nullable<System.DateTime> Opened { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="DateTime")]
        public System.Nullable<System.DateTime> Closed { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(60)")]
        public string PointOfSale { get; set; }

        /// <summary>
        /// Deleting a shift deletes its orders in the database. Orders.ShiftId is matched to this
        /// Id.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK__Shifts", Storage="_Orders", ThisKey="Id", OtherKey="ShiftId", DeleteRule="CASCADE")]
        public EntitySet<Orders> Orders
        {
            get { return this._Orders; }
            set { this._Orders.Assign(value); }
        }
    }

    /// <summary>
    /// A storno in progress: the stornoed order (OldOrderId) and, once its payment is returned, NewOrderId.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute()]
    public class RefundOrders
    {
        [global::System.Data.Linq.Mapping.ColumnAttribute(AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="DateTime")]
        public System.Nullable<System.DateTime> CreatedDate { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(37)")]
        public string OldOrderId { get; set; }

        [global::System.Data.Linq.Mapping.ColumnAttribute(DbType="NVarChar(37)")]
        public string NewOrderId { get; set; }
    }
}
