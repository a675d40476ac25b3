/*
 * Maps one shift row for LINQ to SQL: an identity key, a required opening time, an optional
 * closing time and the orders that belong to it. Scalar setters raise PropertyChanging before and
 * PropertyChanged after a real change, which feeds DataContext change tracking. The Orders
 * collection is the parent end of the link whose child end is Orders.Shifts. Its attach/detach
 * callbacks set that reference, so each order's Id_Shifts follows the collection.
 */
namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    using System;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;
    using System.ComponentModel;

	[Table()]
	public class Shifts : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private int _Id;
		private System.DateTime _Opened;
		private System.Nullable<System.DateTime> _Closed;
		private EntitySet<Orders> _Orders;
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        #region ПАРАМЕТРЫ

        #region ПОЛЯ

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

		/// <summary>
		/// Opened is DateTime NOT NULL while Closed is nullable; a new shift starts with
		/// DateTime.MinValue here until it is set.
		/// </summary>
		[Column(Storage = "_Opened", DbType = "DateTime NOT NULL")]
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

		[Column(Storage = "_Closed", DbType = "DateTime")]
		public System.Nullable<System.DateTime> Closed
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
        #endregion ПОЛЯ

        #region СВОЙСТВА

        /// <summary>
        /// Orders rows whose Id_Shifts equals this Id; the mapped delete rule is CASCADE.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Shifts_Orders_01", Storage="_Orders", ThisKey="Id", OtherKey="Id_Shifts", DeleteRule="CASCADE")]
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
        #endregion СВОЙСТВА

        #endregion ПАРАМЕТРЫ

        #region ИНИЦИАЛИЗАЦИЯ
        
        public Shifts()
		{
			// The callbacks fire as orders enter or leave the set, keeping each order's Shifts
			// reference and key in step with membership.
			this._Orders = new EntitySet<Orders>(new Action<Orders>(this.attach_Orders), new Action<Orders>(this.detach_Orders));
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

		private void attach_Orders(Orders entity)
		{
			this.SendPropertyChanging();
			entity.Shifts = this;
		}

		/// <summary>
		/// Orders.Id_Shifts is nullable, so a detached order ends with a null shift key.
		/// </summary>
		private void detach_Orders(Orders entity)
		{
			this.SendPropertyChanging();
			entity.Shifts = null;
		}
        #endregion МЕТОДЫ
	}
}
