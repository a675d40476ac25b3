/*
 * Maps one row of a LINQ to SQL table that records a fiscal transaction's type, counter and state
 * for an order, with both enums stored as plain ints. Each mapped property writes to the private
 * field named in its Column Storage attribute. When the value actually changes, it raises
 * PropertyChanging before the write and PropertyChanged after it, which LINQ to SQL change
 * tracking relies on.
 */
using System;
using System.ComponentModel;
using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.FiskalyService.OrdersStorage
{
    /// <summary>
    /// The primary key combines TransactionType and BraratroOrderId, so an order can hold at most
    /// one row per transaction type. Id is not part of the key.
    /// </summary>
    [Table]
	public class FiskalyOrderEntityItem : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// Assigns through the property setters, so the events fire, but a new instance has no
		/// subscribers yet; Id gets a fresh Guid here, while the parameterless constructor leaves
		/// it as Guid.Empty.
		/// </summary>
		public FiskalyOrderEntityItem(Guid orderId, FiskalyTransactionType type, int transactionCounter, FiskalyTransactionState state)
		{
			Id = Guid.NewGuid();
			BraratroOrderId = orderId;
			TransactionType = ((int)type);
			TransactionCounter = transactionCounter;
			TransactionState = ((int)state);
		}

		/// <summary>
		/// LINQ to SQL needs a parameterless constructor to materialize rows; fields stay at their
		/// defaults (zero, Guid.Empty) until columns are loaded.
		/// </summary>
		public FiskalyOrderEntityItem()
		{

		}

		private int _TransactionType;

		private Guid _Id;

		private Guid _BraratroOrderId;

		private int _TransactionState;

		private int _TransactionCounter;

		#region Сопоставление с базой данных

		/// <summary>
		/// Storage names the backing field, so LINQ to SQL loads values straight into
		/// _TransactionType without running the setter or raising events.
		/// </summary>
		[Column(Storage = "_TransactionType", DbType = "Int NOT NULL", IsPrimaryKey = true)]
		public int TransactionType
		{
			get => _TransactionType;
            set
			{
				// Skipping equal values keeps an assignment that changes nothing from marking the
				// entity modified.
				if (_TransactionType != value)
				{
					SendPropertyChanging();
					_TransactionType = value;
					SendPropertyChanged("TransactionType");
				}
			}
		}

		[Column(Storage = "_Id", DbType = "UniqueIdentifier NOT NULL")]
		public Guid Id
		{
			get => _Id;
            set
			{
				if (_Id != value)
				{
					SendPropertyChanging();
					_Id = value;
					SendPropertyChanged("Id");
				}
			}
		}

		[Column(Storage = "_BraratroOrderId", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
		public Guid BraratroOrderId
		{
			get => _BraratroOrderId;
            set
			{
				if (_BraratroOrderId != value)
				{
					SendPropertyChanging();
					_BraratroOrderId = value;
					SendPropertyChanged("BraratroOrderId");
				}
			}
		}

		[Column(Storage = "_TransactionState", DbType = "Int NOT NULL")]
		public int TransactionState
		{
			get => _TransactionState;
            set
			{
				if (_TransactionState != value)
				{
					SendPropertyChanging();
					_TransactionState = value;
					SendPropertyChanged("TransactionState");
				}
			}
		}

		[Column(Storage = "_TransactionCounter", DbType = "Int NOT NULL")]
		public int TransactionCounter
		{
			get => _TransactionCounter;
            set
			{
				if (_TransactionCounter != value)
				{
					SendPropertyChanging();
					_TransactionCounter = value;
					SendPropertyChanged("TransactionCounter");
				}
			}
		}
		#endregion

		#region NoIntlizedMethod

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void SendPropertyChanging()
		{
            PropertyChanging?.Invoke(this, emptyChangingEventArgs);
        }

		protected virtual void SendPropertyChanged(String propertyName)
		{
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

		/// <summary>
		/// One shared args instance with an empty property name is reused for every
		/// PropertyChanging call, so that event never says which property is about to change.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		#endregion
	}
}
