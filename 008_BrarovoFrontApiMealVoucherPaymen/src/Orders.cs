/*
 * Maps one order row for LINQ to SQL with a date, a required order Guid, an optional number and
 * the key of its shift. Scalar setters raise PropertyChanging and PropertyChanged only on a real
 * change. Orders is the parent end of two links, to Guests and to Vouchers, and the child end of a
 * link to Shifts. Constructor-wired attach/detach callbacks and the Shifts setter each update the
 * opposite side, so a change made from either end leaves the collections, references and foreign
 * keys in agreement.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    using System;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.ComponentModel;

	[Table]
	public class Orders : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;
		private System.Nullable<System.DateTime> _Date;
		private System.Guid _OrderId;
		private System.Nullable<int> _OrderNumber;
		private System.Nullable<int> _Id_Shifts;
		private EntitySet<Guests> _Guests;
		private EntitySet<Vouchers> _Vouchers;
		private EntityRef<Shifts> _Shifts;
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        #region Свойства

        #region ПОЛЯ

		/// <summary>
		/// This is an identity key filled by the database; AutoSync.OnInsert writes it back after
		/// insert, and children copy it into their own keys when linked.
		/// </summary>
		[Column(Storage = "_Id", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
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

		[Column(Storage = "_Date", DbType = "DateTime")]
		public System.Nullable<System.DateTime> Date
		{
			get
			{
				return this._Date;
			}
			set
			{
				if ((this._Date != value))
				{
                    this.SendPropertyChanging();
					this._Date = value;
                    this.SendPropertyChanged("Date");
				}
			}
		}

		/// <summary>
		/// The column is NOT NULL and Guid is a non-nullable struct, so a new order holds
		/// Guid.Empty until a value is assigned.
		/// </summary>
		[Column(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL")]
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

		[Column(Storage = "_OrderNumber", DbType = "Int")]
		public System.Nullable<int> OrderNumber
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

		[Column(Name = "id_Shifts", Storage = "_Id_Shifts", DbType = "Int")]
		public System.Nullable<int> Id_Shifts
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

        #endregion ПОЛЯ

        #region СВОЙСТВА
        /// <summary>
        /// Guests rows whose Id_Orders equals this Id; the mapped delete rule for this link is
        /// CASCADE.
        /// </summary>
        [Association(Name = "FK_Guests_Orders_01", Storage = "_Guests", ThisKey = "Id", OtherKey = "Id_Orders", DeleteRule = "CASCADE")]
		public EntitySet<Guests> Guests
		{
			get
			{
				return this._Guests;
			}
			set
			{
				this._Guests.Assign(value);
			}
		}

		/// <summary>
		/// Vouchers rows whose Id_Orders equals this Id; unlike the guest link, the mapped delete
		/// rule here is NO ACTION.
		/// </summary>
		[Association(Name = "FK_Orders_Vouchers_01", Storage = "_Vouchers", ThisKey = "Id", OtherKey = "Id_Orders", DeleteRule = "NO ACTION")]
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

		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Shifts_Orders_01", Storage="_Shifts", ThisKey="Id_Shifts", OtherKey="Id", IsForeignKey=true)]
		public Shifts Shifts
		{
			get
			{
				return this._Shifts.Entity;
			}
			set
			{
				Shifts previousValue = this._Shifts.Entity;
				// Comparing with the loaded flag makes a first assignment of null still mark the
				// reference as assigned and clear Id_Shifts.
				if (((previousValue != value) 
							|| (this._Shifts.HasLoadedOrAssignedValue == false)))
				{
                    this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is nulled before Remove, so the Shifts.detach_Orders
						// callback, which sets this.Shifts to null, meets an assigned null
						// reference and returns without recursing.
						this._Shifts.Entity = null;
						previousValue.Orders.Remove(this);
					}
					this._Shifts.Entity = value;
					if ((value != null))
					{
						// Add calls Shifts.attach_Orders, which reassigns the same shift and so
						// does nothing; the shift's Id is then stored straight into the key field.
						value.Orders.Add(this);
						this._Id_Shifts = value.Id;
					}
					else
					{
						this._Id_Shifts = default(Nullable<int>);
					}
                    this.SendPropertyChanged("Shifts");
				}
			}
		}
        #endregion СВОЙСТВА

        #endregion Свойства

        #region ИНИЦИАЛИЗАЦИЯ
        
        public Orders()
		{
			// Each set gets callbacks that fire when an item is added or removed, so manipulating
			// the collections also sets the child's Orders reference and key.
			this._Guests = new EntitySet<Guests>(new Action<Guests>(this.attach_Guests), new Action<Guests>(this.detach_Guests));
			this._Vouchers = new EntitySet<Vouchers>(new Action<Vouchers>(this.attach_Vouchers), new Action<Vouchers>(this.detach_Vouchers));
			this._Shifts = default(EntityRef<Shifts>);
		}
        #endregion ИНИЦИАЛИЗАЦИЯ
        #region СОБЫТИЯ
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;
        #endregion СОБЫТИЯ

        #region МЕТОДЫ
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

		private void attach_Guests(Guests entity)
		{
			this.SendPropertyChanging();
			entity.Orders = this;
		}

		/// <summary>
		/// The guest's Orders setter sets its nullable Id_Orders to null.
		/// </summary>
		private void detach_Guests(Guests entity)
		{
			this.SendPropertyChanging();
			entity.Orders = null;
		}

		private void attach_Vouchers(Vouchers entity)
		{
			this.SendPropertyChanging();
			entity.Orders = this;
		}

		/// <summary>
		/// The voucher's Id_Orders column is non-nullable, so detaching sets it to 0 rather than
		/// null.
		/// </summary>
		private void detach_Vouchers(Vouchers entity)
		{
			this.SendPropertyChanging();
			entity.Orders = null;
		}
        #endregion МЕТОДЫ
	}
}
