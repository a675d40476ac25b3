/*
 * LINQ to SQL context over the plugin's storage. It exposes the bonus, report, batch-operation and
 * reverse-transaction tables, mapped by attributes on their entity classes, and each property
 * calls GetTable for its entity type.
 */
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Runtime.CompilerServices;
using System.Windows;
using Brarovo.Front.Api.MidaLin.Annotations;

namespace Brarovo.Front.Api.MidaLin.Storage
{
    public class OrderWithInfoDataContext : DataContext
    {
        /// <summary>
        /// Shared by every instance built with the first two constructors, so all of them read
        /// attribute mapping from one source.
        /// </summary>
        private static MappingSource mappingSource = new AttributeMappingSource();

        public OrderWithInfoDataContext(string connection) :
            base(connection, mappingSource)
        {
        }

        public OrderWithInfoDataContext(IDbConnection connection) :
            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// The parameter shadows the static field, so the caller's mapping source is used instead.
        /// </summary>
        public OrderWithInfoDataContext(string connection, MappingSource mappingSource) :
            base(connection, mappingSource)
        {
        }

        public OrderWithInfoDataContext(IDbConnection connection, MappingSource mappingSource) :
            base(connection, mappingSource)
        {
        }

        public Table<BonusItem> BonusItem
        {
            get { return GetTable<BonusItem>(); }
        }

        public Table<ReportItem> ReportItem
        {
            get { return GetTable<ReportItem>(); }
        }

public Table<BatchOperation> BatchOperation
        {
            get
            {
                return GetTable<BatchOperation>();
            }
        }

        public Table<ReverseTransaction> ReverseTransactions
        {
           get
            {
               return GetTable<ReverseTransaction>();
           }
       }
    }
}
