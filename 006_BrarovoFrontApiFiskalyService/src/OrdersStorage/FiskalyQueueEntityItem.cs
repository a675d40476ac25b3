/*
 * Maps one row of the outgoing transaction queue for LINQ to SQL. A row holds its own Id, the
 * enqueue time used for ordering, the id of the transaction it belongs to, the JSON payload as
 * bytes and a Failed flag. Each property setter raises PropertyChanging before and PropertyChanged
 * after an actual change, which lets the DataContext track which rows were modified. The
 * constructor with arguments fills a new row that is ready for InsertOnSubmit.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Text;

namespace Brarovo.Front.Api.FiskalyService.OrdersStorage
{
    /// <summary>
    /// With no Name given, LINQ to SQL uses the class name as the table name.
    /// </summary>
    [Table]
    public class FiskalyQueueEntityItem : System.ComponentModel.INotifyPropertyChanging, System.ComponentModel.INotifyPropertyChanged
    {
        

        private global::System.Guid _Id;

        private global::System.DateTime _TransactionDateTime;

        private global::System.Guid _TransactionId;

        private Binary _TransactionData;

        private bool _Failed;

        /// <summary>
        /// LINQ to SQL uses this parameterless constructor to materialize rows read from the
        /// database.
        /// </summary>
        public FiskalyQueueEntityItem()
        {
          

        }
       
        /// <summary>
        /// Primary key. This setter and the others skip both notifications when the value is
        /// unchanged, so assigning the same value does not mark the row modified.
        /// </summary>
        [Column(Storage="_Id", DbType="UniqueIdentifier NOT NULL", IsPrimaryKey=true)]
        public System.Guid Id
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

        [Column(Storage="_TransactionDateTime", DbType="DateTime NOT NULL")]
        public System.DateTime TransactionDateTime
        {
            get
            {
                return this._TransactionDateTime;
            }
            set
            {
                if ((this._TransactionDateTime != value))
                {
                  
                    this.SendPropertyChanging();
                    this._TransactionDateTime = value;
                    this.SendPropertyChanged("TransactionDateTime");
                }
            }
        }

        [Column(Storage="_TransactionId", DbType="UniqueIdentifier NOT NULL")]
        public System.Guid TransactionId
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
        /// Stored as an Image column. UpdateCheck.Never leaves the blob out of the optimistic
        /// concurrency check when updates such as MarkFailed change only Failed.
        /// </summary>
        [Column(Storage="_TransactionData", DbType="Image NOT NULL", CanBeNull=false, UpdateCheck=UpdateCheck.Never)]
        public Binary TransactionData
        {
            get
            {
                return this._TransactionData;
            }
            set
            {
                if ((this._TransactionData != value))
                {
                    
                    this.SendPropertyChanging();
                    this._TransactionData = value;
                    this.SendPropertyChanged("TransactionData");
                }
            }
        }

        /// <summary>
        /// Defaults to false for new rows, so a new entry counts as pending until it is marked
        /// failed.
        /// </summary>
        [Column(Storage="_Failed", DbType="Bit NOT NULL")]
        public bool Failed
        {
            get
            {
                return this._Failed;
            }
            set
            {
                if ((this._Failed != value))
                {
                    
                    this.SendPropertyChanging();
                    this._Failed = value;
                    SendPropertyChanged("Failed");
                }
            }
        }



        public event global::System.ComponentModel.PropertyChangingEventHandler PropertyChanging;

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes one shared args object with an empty property name instead of allocating new args
        /// for each change.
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
                this.PropertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Generates the queue Id here and stores the payload string as UTF-8 bytes, which
        /// GetFirstUnsentTransaction decodes back. Failed stays false.
        /// </summary>
        public FiskalyQueueEntityItem(DateTime transactionDateTime, Guid transactionId, string transactionData)
        {
            Id = Guid.NewGuid();
            TransactionDateTime = transactionDateTime;
            TransactionId = transactionId;
            TransactionData = Encoding.UTF8.GetBytes(transactionData);
        }

        private static global::System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs = new global::System.ComponentModel.PropertyChangingEventArgs(String.Empty);
    }
}
