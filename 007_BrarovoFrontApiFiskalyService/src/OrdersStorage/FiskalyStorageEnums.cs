namespace Brarovo.Front.Api.FiskalyService.OrdersStorage
{
    /// <summary>
    /// The two signing transactions kept per order, stored as int in FiskalyOrderEntityItem.
    /// </summary>
    public enum FiskalyTransactionType
    {
        Order = 0,
        Receipt = 1
    }

    /// <summary>
    /// Local state of a signing transaction, stored as int in FiskalyOrderEntityItem.
    /// </summary>
    public enum FiskalyTransactionState
    {
        Active = 0,
        Finished = 1
    }

    /// <summary>
    /// State of a stored prepayment, stored as int in PrepaymentEntityItem. A new row holds 0: stored but not yet
    /// attached to an order.
    /// </summary>
    public enum PrepaymentOrderState
    {
        OrderActive = 1,
        OrderFinished = 2,
        MovedToNewOrder = 3,
        OrderReturned = 4
    }
}
