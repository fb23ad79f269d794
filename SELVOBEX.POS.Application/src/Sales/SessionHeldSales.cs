/*
 * Parks sales by request ID so that one at a time can be resumed: Activate marks an order active
 * and returns its state, Hold on that order saves the new state and parks it again, and
 * CompleteActive removes it.
 */
namespace SELVOBEX.POS.Application.Sales;

public sealed class SessionHeldSales<TState> where TState : class
{
    private readonly Dictionary<Guid, Order> _orders = [];
    private int _number;

    public IReadOnlyList<Order> Orders => [.. _orders.Values.OrderBy(x => x.Number)];
    /// <summary>
    /// SingleOrDefault would throw if two orders were active, and the check in Activate keeps it to
    /// one.
    /// </summary>
    public Guid? ActiveRequestId => _orders.Values.SingleOrDefault(x => x.Active)?.RequestId;

    public void Hold(Guid requestId, TState state)
    {
        if (requestId == Guid.Empty) throw new ArgumentException("A request ID is required.");
        ArgumentNullException.ThrowIfNull(state);
        if (_orders.TryGetValue(requestId, out var existing))
        {
            // Only the active order may be held again, and doing so stores its updated state.
            if (!existing.Active) throw new InvalidOperationException("The order is already held.");
            _orders[requestId] = existing with { State = state, Active = false };
            return;
        }

        // Numbers start at 1 and are not reused until Clear, and checked throws on overflow.
        _orders.Add(requestId, new Order(requestId, checked(++_number), DateTime.UtcNow, state, false));
    }

    public TState Activate(Guid requestId)
    {
        if (!_orders.TryGetValue(requestId, out var order))
            throw new InvalidOperationException("The held order no longer exists.");
        if (ActiveRequestId is not null)
            throw new InvalidOperationException("Another held order is already active.");

        _orders[requestId] = order with { Active = true };
        return order.State;
    }

    public void CompleteActive()
    {
        if (ActiveRequestId is Guid requestId) _orders.Remove(requestId);
    }

    public void Clear()
    {
        _orders.Clear();
        _number = 0;
    }

    public sealed record Order(Guid RequestId, int Number, DateTime HeldAtUtc, TState State, bool Active);
}
