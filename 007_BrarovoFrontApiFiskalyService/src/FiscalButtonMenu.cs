/*
 * Immutable id-and-name pair; both values are fixed in the constructor and exposed read-only.
 */
namespace Brarovo.Front.Api.FiskalyService
{
	class FiscalButtonMenu
	{
		readonly int id;
		readonly string name;

		public int Id { get { return id; } }
		public string Name { get { return name; } }
		


		public FiscalButtonMenu(int _id, string _name)
		{
			id = _id;
			name = _name;
		}
	}
	
}
