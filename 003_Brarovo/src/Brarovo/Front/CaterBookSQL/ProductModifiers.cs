/*
 * Maps one database row to an object for LINQ to SQL. Each column is a private field behind a
 * property. A setter raises PropertyChanging before the write and PropertyChanged after it, and
 * only when the value actually differs. The row links to a Products entity through ProductsId.
 * Setting the Products property keeps both sides of that link consistent: it moves this object
 * between the old and new parent's ProductModifiers collections and copies the parent's Id into
 * ProductsId. Once the parent is loaded or assigned, ProductsId can no longer be set directly.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.CaterBookSQL
{
	/// <summary>
	/// With no Name given, LINQ to SQL maps this class to a table named after the class.
	/// </summary>
	[global::System.Data.Linq.Mapping.TableAttribute()]
	public	 class ProductModifiers	: System.ComponentModel.INotifyPropertyChanging, System.ComponentModel.INotifyPropertyChanged
	{
		
		private int _Id;
		
		private string _ModName;
		
		private string _ModId;
		
		private string _Kitchen;
		
		private System.Nullable<decimal> _ModQuantity;
		
		private string _ModMeasuring;
		
		private System.Nullable<decimal> _ModPrice;
		
		private System.Nullable<decimal> _ModCost;
		
		private System.Nullable<decimal> _ModResultSum;
		
		private System.Nullable<decimal> _DiscountSum;
		
		private System.Nullable<int> _VAT;
		
		private System.Nullable<int> _ProductsId;

		/// <summary>
		/// Holds the related Products row and tracks whether it has been loaded or assigned yet.
		/// </summary>
		private	 EntityRef<Products >	_Products;

		public ProductModifiers()
		{
			// Starts out with HasLoadedOrAssignedValue false, which is what lets ProductsId be set
			// freely until a parent is attached.
			this._Products = default(EntityRef<Products >);
		}

		/// <summary>
		/// The database assigns this identity value on insert. AutoSync.OnInsert reads it back into
		/// _Id afterwards, so a new object keeps its default 0 until it has been submitted.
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
				// Skipping equal values means reassigning the current value raises no events and
				// records no change.
				if ((this._Id != value))
				{
					// PropertyChanging must fire before the field changes so a change tracker can
					// capture the old state.
					this.SendPropertyChanging();
					this._Id = value;
					this.SendPropertyChanged("Id");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModName", DbType="NVarChar(60)")]
		public string ModName
		{
			get
			{
				return this._ModName;
			}
			set
			{
				if ((this._ModName != value))
				{
					this.SendPropertyChanging();
					this._ModName = value;
					this.SendPropertyChanged("ModName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModId", DbType="NVarChar(37)")]
		public string ModId
		{
			get
			{
				return this._ModId;
			}
			set
			{
				if ((this._ModId != value))
				{
					this.SendPropertyChanging();
					this._ModId = value;
					this.SendPropertyChanged("ModId");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Kitchen", DbType="NVarChar(60)")]
		public string Kitchen
		{
			get
			{
				return this._Kitchen;
			}
			set
			{
				if ((this._Kitchen != value))
				{
					this.SendPropertyChanging();
					this._Kitchen = value;
					this.SendPropertyChanged("Kitchen");
				}
			}
		}
		
		/// <summary>
		/// Quantity keeps four decimal places, while the price, cost and sum columns below keep
		/// two.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModQuantity", DbType="Decimal(18,4)")]
		public System.Nullable<decimal> ModQuantity
		{
			get
			{
				return this._ModQuantity;
			}
			set
			{
				// Nullable comparison treats null and 0 as different, so changing null to 0 still
				// raises both events.
				if ((this._ModQuantity != value))
				{
					this.SendPropertyChanging();
					this._ModQuantity = value;
					this.SendPropertyChanged("ModQuantity");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModMeasuring", DbType="NVarChar(60)")]
		public string ModMeasuring
		{
			get
			{
				return this._ModMeasuring;
			}
			set
			{
				if ((this._ModMeasuring != value))
				{
					this.SendPropertyChanging();
					this._ModMeasuring = value;
					this.SendPropertyChanged("ModMeasuring");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModPrice", DbType="Decimal(18,2)")]
		public System.Nullable<decimal> ModPrice
		{
			get
			{
				return this._ModPrice;
			}
			set
			{
				if ((this._ModPrice != value))
				{
					this.SendPropertyChanging();
					this._ModPrice = value;
					this.SendPropertyChanged("ModPrice");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModCost", DbType="Decimal(18,2)")]
		public System.Nullable<decimal> ModCost
		{
			get
			{
				return this._ModCost;
			}
			set
			{
				if ((this._ModCost != value))
				{
					this.SendPropertyChanging();
					this._ModCost = value;
					this.SendPropertyChanged("ModCost");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModResultSum", DbType="Decimal(18,2)")]
		public System.Nullable<decimal> ModResultSum
		{
			get
			{
				return this._ModResultSum;
			}
			set
			{
				if ((this._ModResultSum != value))
				{
					this.SendPropertyChanging();
					this._ModResultSum = value;
					this.SendPropertyChanged("ModResultSum");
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_VAT", DbType="Int")]
		public System.Nullable<int> VAT
		{
			get
			{
				return this._VAT;
			}
			set
			{
				if ((this._VAT != value))
				{
					this.SendPropertyChanging();
					this._VAT = value;
					this.SendPropertyChanged("VAT");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ProductsId", DbType="Int")]
		public System.Nullable<int> ProductsId
		{
			get
			{
				return this._ProductsId;
			}
			set
			{
				if ((this._ProductsId != value))
				{
					// When the parent is already loaded or assigned, the key must be changed
					// through the Products property so that the reference and the key cannot
					// disagree.
					if (this._Products.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._ProductsId = value;
					this.SendPropertyChanged("ProductsId");
				}
			}
		}

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_ProductsProductModifiers", Storage="_Products", ThisKey="ProductsId", OtherKey="Id", IsForeignKey=true)]
		public Products Products
		{
			get
			{
				return this._Products.Entity;
			}
			set
			{
				Products previousValue = this._Products.Entity;
				// The second test makes a first assignment run even when the value is unchanged.
				// For example, on a new object, setting Products to null finds previousValue null,
				// but the reference is not yet loaded, so the body runs and sets ProductsId to
				// null.
				if (((previousValue != value) 
							|| (this._Products.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// Detaches from the old parent first, then removes this object from that
						// parent's collection so it no longer lists this row.
						this._Products.Entity = null;
						previousValue.ProductModifiers.Remove(this);
					}
					this._Products.Entity = value;
					if ((value != null))
					{
						// Adds this object to the new parent's collection and takes its key from
						// the parent's current Id.
						value.ProductModifiers.Add(this);
						this._ProductsId = value.Id;
					}
					else
					{
						// Clearing the parent also clears the foreign key so the row stores no
						// stale reference.
						this._ProductsId = default(Nullable<int>);
					}
					this.SendPropertyChanged("Products");
				}
			}
		}

		public event System.ComponentModel.PropertyChangingEventHandler PropertyChanging;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// Uses one shared event-args object for every call instead of allocating a new one on each
		/// change.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		/// <summary>
		/// A new args object is built per call so listeners get the name of the property that
		/// changed.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
		private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(string.Empty);
	}
}
