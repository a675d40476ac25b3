/*
 * Immutable pair of an integer id and a name for a fiscal menu button; both are set only by the
 * constructor.
 */
namespace Brarovo.Front.Api.FiskalyService
{
    internal class FiscalButtonMenu
    {
        private readonly int id;
        private readonly string name;
        public int Id
        {
            get
            {
                return id;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public FiscalButtonMenu(int _id, string _name)
        {
            id = _id;
            name = _name;
        }
    }
}
