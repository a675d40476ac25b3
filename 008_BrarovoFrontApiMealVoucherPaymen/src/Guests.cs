/*
 * Maps one guest row for LINQ to SQL: optional guest and BC order identifiers, a BC price, a
 * completion flag and the key of the owning order. Every scalar setter does nothing when the value
 * is unchanged. Otherwise it raises PropertyChanging before writing the field and PropertyChanged
 * after, which lets a DataContext snapshot original values for change tracking. The Orders
 * reference and the Vouchers collection are one end of links whose other ends live in Orders and
 * Vouchers. Each setter or attach/detach callback updates the opposite end so both sides agree.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    using System;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.ComponentModel;

	[Table()]
	public class Guests : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;
		private System.Nullable<System.Guid> _GuestId;
		private System.Nullable<System.Guid> _BCOrderId;
		private System.Nullable<decimal> _BCPrice;
		private System.Nullable<bool> _BCComplete;
		private System.Nullable<int> _Id_Orders;
		private EntityRef<Orders> _Orders;
		private EntitySet<Vouchers> _Vouchers;
		/// <summary>
		/// A single shared instance with an empty property name serves every changing notification,
		/// so no allocation is made per call and listeners learn only that this entity is about to
		/// change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        #region Параметры

        #region ПОЛЯ

		/// <summary>
		/// The database generates this identity key; AutoSync.OnInsert copies the new value back
		/// into the field after the insert is submitted.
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

		[Column(Storage = "_GuestId", DbType = "UniqueIdentifier")]
		public System.Nullable<System.Guid> GuestId
		{
			get
			{
				return this._GuestId;
			}
			set
			{
				if ((this._GuestId != value))
				{
                    this.SendPropertyChanging();
					this._GuestId = value;
                    this.SendPropertyChanged("GuestId");
				}
			}
		}

		[Column(Storage = "_BCOrderId", DbType = "UniqueIdentifier")]
		public System.Nullable<System.Guid> BCOrderId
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

		[Column(Storage = "_BCPrice", DbType = "Decimal(10,2)")]
		public System.Nullable<decimal> BCPrice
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

		[Column(Storage = "_BCComplete", DbType = "Bit")]
		public System.Nullable<bool> BCComplete
		{
			get
			{
				return this._BCComplete;
			}
			set
			{
				if ((this._BCComplete != value))
				{
                    this.SendPropertyChanging();
					this._BCComplete = value;
                    this.SendPropertyChanged("BCComplete");
				}
			}
		}

		[Column(Name = "id_Orders", Storage = "_Id_Orders", DbType = "Int")]
		public System.Nullable<int> Id_Orders
		{
			get
			{
				return this._Id_Orders;
			}
			set
			{
				if ((this._Id_Orders != value))
				{
                    this.SendPropertyChanging();
					this._Id_Orders = value;
                    this.SendPropertyChanged("Id_Orders");
				}
			}
		}

        #endregion ПОЛЯ

        #region СВОЙСТВА

        [Association(Name = "FK_Guests_Orders_01", Storage = "_Orders", ThisKey = "Id_Orders", OtherKey = "Id", IsForeignKey = true)]
		public Orders Orders
		{
			get
			{
				return this._Orders.Entity;
			}
			set
			{
				Orders previousValue = this._Orders.Entity;
				// The loaded-flag test lets even a first assignment of null go through, so the
				// reference becomes marked as assigned and Id_Orders is cleared.
				if (((previousValue != value) 
							|| (this._Orders.HasLoadedOrAssignedValue == false)))
				{
                    this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// Entity is cleared before Remove because Remove calls
						// Orders.detach_Guests, which sets this.Orders to null again; that nested
						// call then finds null equal to null on an assigned reference and returns
						// instead of recursing.
						this._Orders.Entity = null;
						previousValue.Guests.Remove(this);
					}
					this._Orders.Entity = value;
					if ((value != null))
					{
						// Add calls Orders.attach_Guests, which reassigns this.Orders to the same
						// order and so does nothing. The key is then written to the field
						// directly: an order with Id 7 leaves Id_Orders at 7 with no separate
						// Id_Orders notification.
						value.Guests.Add(this);
						this._Id_Orders = value.Id;
					}
					else
					{
						this._Id_Orders = default(Nullable<int>);
					}
                    this.SendPropertyChanged("Orders");
				}
			}
		}

		/// <summary>
		/// This is the inverse side of the voucher link, holding Vouchers rows whose Id_Guests
		/// equals this Id.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Guests_Vouchers_01", Storage="_Vouchers", ThisKey="Id", OtherKey="Id_Guests", DeleteRule="CASCADE")]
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
        #endregion СВОЙСТВА

        #endregion Параметры

        #region ИНИЦИАЛИЗАЦИЯ

        public Guests()
		{
			this._Orders = default(EntityRef<Orders>);
			// These callbacks run when a voucher enters or leaves the set, so edits made through
			// the collection also update each voucher's Guests reference and key.
			this._Vouchers = new EntitySet<Vouchers>(new Action<Vouchers>(this.attach_Vouchers), new Action<Vouchers>(this.detach_Vouchers));
		}
        #endregion ИНИЦИАЛИЗАЦИЯ

        #region СОБЫТИЯ
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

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
        #endregion СОБЫТИЯ

        #region МЕТОДЫ
        private void attach_Vouchers(Vouchers entity)
        {
            this.SendPropertyChanging();
            entity.Guests = this;
        }

        /// <summary>
        /// Nulling the reference resets the voucher's Id_Guests to 0. Because that association is
        /// DeleteOnNull, LINQ to SQL deletes the voucher on the next submit.
        /// </summary>
        private void detach_Vouchers(Vouchers entity)
        {
            this.SendPropertyChanging();
            entity.Guests = null;
        }
        #endregion МЕТОДЫ
    }
}
