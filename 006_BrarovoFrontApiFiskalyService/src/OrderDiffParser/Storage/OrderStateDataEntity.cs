/*
 * LINQ to SQL row holding one order's serialized state. OrderId is the primary key, and OrderData
 * keeps the text as UTF-8 bytes in an Image column. Each setter raises PropertyChanging before and
 * PropertyChanged after a real change, so the DataContext can track edits. Assigning a value equal
 * to the current one raises neither event.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Text;

namespace Brarovo.Front.Api.FiskalyService.OrderDiffParser.Storage
{
    [Table]
    public class OrderStateDataEntity : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// The string is stored as UTF-8 bytes, converted implicitly from byte[] to Binary.
        /// </summary>
        public OrderStateDataEntity(Guid orderId, string orderData)
        {
            OrderId = orderId;
            OrderData = Encoding.UTF8.GetBytes(orderData);
        }

        /// <summary>
        /// Parameterless constructor used by LINQ to SQL when it materializes rows from queries.
        /// </summary>
        public OrderStateDataEntity()
        {
        }


        /// <summary>
        /// One shared args instance with an empty property name is reused for every
        /// PropertyChanging event.
        /// </summary>
        private static System.ComponentModel.PropertyChangingEventArgs emptyChangingEventArgs =
            new System.ComponentModel.PropertyChangingEventArgs(String.Empty);

        private Guid _OrderId;

        private Binary _OrderData;

        [Column(Storage = "_OrderId", DbType = "UniqueIdentifier NOT NULL", IsPrimaryKey = true)]
        public Guid OrderId
        {
            get { return _OrderId; }
            set
            {
                if (_OrderId != value)
                {
                    SendPropertyChanging();
                    _OrderId = value;
                    SendPropertyChanged("OrderId");
                }
            }
        }

        /// <summary>
        /// UpdateCheck.Never keeps this blob out of the concurrency check, so an update does not
        /// compare the old bytes.
        /// </summary>
        [Column(Storage = "_OrderData", DbType = "Image", CanBeNull = true, UpdateCheck = UpdateCheck.Never)]
        public Binary OrderData
        {
            get { return _OrderData; }
            set
            {
                if (_OrderData != value)
                {
                    SendPropertyChanging();
                    _OrderData = value;
                    SendPropertyChanged("OrderData");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised before the field changes, so a tracker can still read the original value. Nothing
        /// is raised without subscribers.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((PropertyChanging != null))
            {
                PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
