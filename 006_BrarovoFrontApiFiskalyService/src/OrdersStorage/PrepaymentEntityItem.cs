/*
 * LINQ to SQL row for a prepayment. PrepaymentId is the primary key, BraratroOrderId refers to an
 * order, two UTF-8 payload blobs hold the prepayment and its VAT data, and State is an int. As in
 * OrderStateDataEntity, each setter raises change notifications only when the value actually
 * changes, so the DataContext can track edits.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Text;

namespace Brarovo.Front.Api.FiskalyService.OrdersStorage
{
    [Table]
    public class PrepaymentEntityItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// A single args instance with an empty property name is shared by every PropertyChanging
        /// event.
        /// </summary>
        private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new System.ComponentModel.PropertyChangingEventArgs(String.Empty);

        /// <summary>
        /// Parameterless constructor that LINQ to SQL needs to materialize rows.
        /// </summary>
        public PrepaymentEntityItem() {}
        /// <summary>
        /// Both strings are encoded as UTF-8 bytes. A null string makes Encoding.GetBytes throw
        /// ArgumentNullException. State is not set and stays 0.
        /// </summary>
        public PrepaymentEntityItem(Guid prepaymentId, Guid braratroOrderId, string prepaymentData, string prepaymentVatData)
        {
            this.PrepaymentId = prepaymentId;
            this.BraratroOrderId = braratroOrderId;
            this.PrepaymentData = Encoding.UTF8.GetBytes(prepaymentData);
            this.PrepaymentVatData = Encoding.UTF8.GetBytes(prepaymentVatData);
        }

        private Guid _PrepaymentId;

        private Guid _BraratroOrderId;

        private Binary _PrepaymentData;

        private Binary _PrepaymentVatData;

        private int _State;

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PrepaymentId", DbType="UniqueIdentifier NOT NULL", IsPrimaryKey=true)]
		public System.Guid PrepaymentId
		{
			get
			{
				return this._PrepaymentId;
			}
			set
			{
				if ((this._PrepaymentId != value))
				{
					this.SendPropertyChanging();
					this._PrepaymentId = value;
					this.SendPropertyChanged("PrepaymentId");
				}
			}
		}

		/// <summary>
		/// Not part of the key, so nothing in this mapping makes it unique. Several prepayment rows
		/// may carry the same order id.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BraratroOrderId", DbType="UniqueIdentifier NOT NULL")]
		public System.Guid BraratroOrderId
		{
			get
			{
				return this._BraratroOrderId;
			}
			set
			{
				if ((this._BraratroOrderId != value))
				{
					this.SendPropertyChanging();
					this._BraratroOrderId = value;
					this.SendPropertyChanged("BraratroOrderId");
				}
			}
		}

        /// <summary>
        /// Raised before the field is overwritten, so a tracker can capture the old value. Nothing
        /// is raised without subscribers.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

		/// <summary>
		/// NOT NULL with CanBeNull=false, so the blob must be set before a submit.
		/// UpdateCheck.Never keeps it out of the concurrency check.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PrepaymentData", DbType="Image NOT NULL", CanBeNull=false, UpdateCheck=UpdateCheck.Never)]
		public Binary PrepaymentData
		{
			get
			{
				return this._PrepaymentData;
			}
			set
			{
				if ((this._PrepaymentData != value))
				{
					this.SendPropertyChanging();
					this._PrepaymentData = value;
					this.SendPropertyChanged("PrepaymentData");
				}
			}
		}

		/// <summary>
		/// Same rules as PrepaymentData: required, and excluded from the update check.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PrepaymentVatData", DbType="Image NOT NULL", CanBeNull=false, UpdateCheck=UpdateCheck.Never)]
		public Binary PrepaymentVatData
		{
			get
			{
				return this._PrepaymentVatData;
			}
			set
			{
				if ((this._PrepaymentVatData != value))
				{
					this.SendPropertyChanging();
					this._PrepaymentVatData = value;
					this.SendPropertyChanged("PrepaymentVatData");
				}
			}
		}

		/// <summary>
		/// A plain non-null int column whose values are chosen by callers, not here.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_State", DbType="Int NOT NULL")]
		public int State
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
        /// A new args object carrying the property name is created for each PropertyChanged event.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
