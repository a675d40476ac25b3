/*
 * Two immutable id-and-name pairs for menu buttons, one with an integer id and one with a string
 * id. Both are set only through their constructors.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
  public class MealVoucherPaymentButtonMenu
  {
    public MealVoucherPaymentButtonMenu(int _id, string _name)
    {
      Id = _id;
      Name = _name;
    }

    public int Id { get; }
    public string Name { get; }

  }

  public class MealVouchertButtonMenuString
  {
    public MealVouchertButtonMenuString(string _id, string _name)
    {
      Id = _id;
      Name = _name;
    }

    public string Id { get; }
    public string Name { get; }

  }
}
