using System.Data;
using System.Data.Linq;
using Brarovo.Front.Api.VELRIRIO.Dalsanor;
using System.Data.Linq.Mapping;

internal class DalsanorDBContext : DataContext
{
    /// <summary>
    /// Shared by all instances so the attribute mapping is built once.
    /// </summary>
    private static MappingSource mappingSource = new AttributeMappingSource();
    private static readonly object _lock = new object();
    private static volatile DalsanorDBContext _instance;
   
    public DalsanorDBContext(string connection) : base(connection, mappingSource)
    {
    }

    public DalsanorDBContext(IDbConnection connection) : base(connection, mappingSource)
    {
    }

    public DalsanorDBContext(string connection, MappingSource mappingSource) : base(connection, mappingSource)
    {
    }

    public DalsanorDBContext(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
    {
    }

    public Table<ChequeItems> ChequeItems
    {
        get
        {
            return this.GetTable<ChequeItems>();
        }
    }

    public Table<Cheques> Cheques
    {
        get
        {
            return this.GetTable<Cheques>();
        }
    }

    public Table<Shifts> Shifts
    {
        get
        {
            return this.GetTable<Shifts>();
        }
    }

    public Table<VatAmounts> VatAmounts
    {
        get
        {
            return this.GetTable<VatAmounts>();
        }
    }

    /// <summary>
    /// The volatile field and the second null test inside the lock ensure concurrent first calls
    /// create only one context. Only the call that creates it uses the connection argument; later
    /// calls return that instance whatever they pass.
    /// </summary>
    public static DalsanorDBContext GetInstance(string connection)
    {
        if (_instance == null)
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new DalsanorDBContext(connection);
                }
            }
        }
        return _instance;
    }
}
