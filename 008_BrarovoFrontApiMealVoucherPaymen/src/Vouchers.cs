/*
 * Maps one voucher payment row for LINQ to SQL: times, payment and transaction Guids, issuer text,
 * a type, a card or voucher string, a count, two decimal sums, a cashier, a state and two required
 * foreign keys. Scalar setters raise PropertyChanging before and PropertyChanged after a real
 * change. Vouchers is the child end of two links, to Guests and to Orders. Each reference setter
 * moves the voucher between the parents' collections and copies the parent Id into the key. The
 * key setters refuse a change once the matching reference is loaded or assigned. A second
 * constructor copies the descriptive values of another voucher into a new, unattached row.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    using System;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.ComponentModel;

	[Table()]
	public class Vouchers : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;
		private System.Nullable<System.DateTime> _DateTime;
		private System.Nullable<System.DateTime> _OfflineDateTime;
		private System.Nullable<System.Guid> _PaymentItemId;
		private System.Nullable<System.Guid> _TransactionId;
		private string _Emitent;
		private string _EmitentCode;
		private System.Nullable<int> _Type;
		private string _CardVoucher;
		private System.Nullable<int> _Count;
		private System.Nullable<decimal> _Sum;
		private System.Nullable<decimal> _TotalSum;
		private string _Cashier;
		private System.Nullable<int> _State;
		/// <summary>
		/// Both keys are non-nullable ints, so 0 means no parent is set.
		/// </summary>
		private int _Id_Orders;
		private int _Id_Guests;
		private EntityRef<Guests> _Guests;
		private EntityRef<Orders> _Orders;
		/// <summary>
		/// One shared event-args instance with an empty property name is reused for every changing
		/// notification.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        #region ПАРАМЕТРЫ
        
        #region ПОЛЯ

		/// <summary>
		/// The database generates this identity key; AutoSync.OnInsert copies it back after insert.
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

		[Column(Storage = "_DateTime", DbType = "DateTime")]
		public System.Nullable<System.DateTime> DateTime
		{
			get
			{
				return this._DateTime;
			}
			set
			{
				if ((this._DateTime != value))
				{
                    this.SendPropertyChanging();
					this._DateTime = value;
                    this.SendPropertyChanged("DateTime");
				}
			}
		}

		[Column(Storage = "_OfflineDateTime", DbType = "DateTime")]
		public System.Nullable<System.DateTime> OfflineDateTime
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

		[Column(Storage = "_PaymentItemId", DbType = "UniqueIdentifier")]
		public System.Nullable<System.Guid> PaymentItemId
		{
			get
			{
				return this._PaymentItemId;
			}
			set
			{
				if ((this._PaymentItemId != value))
				{
                    this.SendPropertyChanging();
					this._PaymentItemId = value;
                    this.SendPropertyChanged("PaymentItemId");
				}
			}
		}

		[Column(Storage = "_TransactionId", DbType = "UniqueIdentifier")]
		public System.Nullable<System.Guid> TransactionId
		{
			get
			{
				return this._TransactionId;
			}
			set
			{
				if ((this._TransactionId != value))
				{
                    this.SendPropertyChanging();
					this._TransactionId = value;
                    this.SendPropertyChanged("TransactionId");
				}
			}
		}

		/// <summary>
		/// Emitent allows up to 200 characters, EmitentCode up to 10 and CardVoucher up to 50, as
		/// the column types declare.
		/// </summary>
		[Column(Storage = "_Emitent", DbType = "NVarChar(200)")]
		public string Emitent
		{
			get
			{
				return this._Emitent;
			}
			set
			{
				if ((this._Emitent != value))
				{
                    this.SendPropertyChanging();
					this._Emitent = value;
                    this.SendPropertyChanged("Emitent");
				}
			}
		}

		[Column(Storage = "_EmitentCode", DbType = "NVarChar(10)")]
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

		[Column(Storage = "_Type", DbType = "Int")]
		public System.Nullable<int> Type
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

		[Column(Storage = "_CardVoucher", DbType = "NVarChar(50)")]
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

		[Column(Storage = "_Count", DbType = "Int")]
		public System.Nullable<int> Count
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
		/// Decimal(10,2) allows ten digits with two after the point, for example up to 99999999.99;
		/// TotalSum uses the same type.
		/// </summary>
		[Column(Storage = "_Sum", DbType = "Decimal(10,2)")]
		public System.Nullable<decimal> Sum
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

		[Column(Storage = "_TotalSum", DbType = "Decimal(10,2)")]
		public System.Nullable<decimal> TotalSum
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

		[Column(Storage = "_Cashier", DbType = "NVarChar(200)")]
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

		[Column(Storage = "_State", DbType = "Int")]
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

		[Column(Name = "id_Orders", Storage = "_Id_Orders", DbType = "Int NOT NULL")]
		public int Id_Orders
		{
			get
			{
				return this._Id_Orders;
			}
			set
			{
				if ((this._Id_Orders != value))
				{
					// Once the Orders reference is loaded or assigned, the key must follow it, so
					// a direct change throws ForeignKeyReferenceAlreadyHasValueException; set
					// Orders instead. The equality check above lets the same value pass.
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

		[Column(Name = "id_Guests", Storage = "_Id_Guests", DbType = "Int NOT NULL")]
		public int Id_Guests
		{
			get
			{
				return this._Id_Guests;
			}
			set
			{
				if ((this._Id_Guests != value))
				{
					// The same rule applies here: after the Guests reference is loaded or
					// assigned, only the Guests property may change this key.
					if (this._Guests.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
                    this.SendPropertyChanging();
					this._Id_Guests = value;
                    this.SendPropertyChanged("Id_Guests");
				}
			}
		}

        #endregion ПОЛЯ

        #region СВОЙСТВА
        /// <summary>
        /// DeleteOnNull makes LINQ to SQL delete this voucher on submit when its Guests reference
        /// becomes null, which also happens when it is removed from a guest's Vouchers set.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Guests_Vouchers_01", Storage="_Guests", ThisKey="Id_Guests", OtherKey="Id", IsForeignKey=true, DeleteOnNull=true)]
		public Guests Guests
		{
			get
			{
				return this._Guests.Entity;
			}
			set
			{
				Guests previousValue = this._Guests.Entity;
				if (((previousValue != value) 
							|| (this._Guests.HasLoadedOrAssignedValue == false)))
				{
                    this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is cleared before Remove, so the callback
						// Guests.detach_Vouchers, which sets this.Guests to null, finds an
						// assigned null and returns without recursing.
						this._Guests.Entity = null;
						previousValue.Vouchers.Remove(this);
					}
					this._Guests.Entity = value;
					if ((value != null))
					{
						value.Vouchers.Add(this);
						// Guests.attach_Vouchers reassigns the same guest and does nothing. The
						// guest's Id is then written straight into the key: a guest with Id 12
						// gives Id_Guests 12.
						this._Id_Guests = value.Id;
					}
					else
					{
						// The column is NOT NULL, so clearing the reference stores 0, not null.
						this._Id_Guests = default(int);
					}
                    this.SendPropertyChanged("Guests");
				}
			}
		}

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
				if (((previousValue != value) 
							|| (this._Orders.HasLoadedOrAssignedValue == false)))
				{
                    this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._Orders.Entity = null;
						// Clearing Entity first keeps Orders.detach_Vouchers, which sets
						// this.Orders to null, from re-entering this branch.
						previousValue.Vouchers.Remove(this);
					}
					this._Orders.Entity = value;
					if ((value != null))
					{
						value.Vouchers.Add(this);
						this._Id_Orders = value.Id;
					}
					else
					{
						// Clearing the order reference stores 0 in the non-nullable key.
						this._Id_Orders = default(int);
					}
                    this.SendPropertyChanged("Orders");
				}
			}
		}
        #endregion СВОЙСТВА

        #endregion ПАРАМЕТРЫ

        #region ИНИЦИАЛИЗАЦИЯ
        
        public Vouchers()
		{
			this._Guests = default(EntityRef<Guests>);
			this._Orders = default(EntityRef<Orders>);
		}

        /// <summary>
        /// Copies timestamps, sums, state, card or voucher, count, issuer, type and cashier. The
        /// copy leaves Id, both keys, both references, PaymentItemId, TransactionId and EmitentCode
        /// at their defaults, so it is a new row attached to no guest or order. A null source
        /// throws NullReferenceException. The setters fire no events because nothing has subscribed
        /// yet.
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
			this.Type = voucher.Type;
			this.Cashier = voucher.Cashier;
		}
        #endregion ИНИЦИАЛИЗАЦИЯ

        #region События
		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// This is called by every setter before a field changes so that a DataContext subscriber
		/// can record the original values first.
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
        #endregion События
	}
}
