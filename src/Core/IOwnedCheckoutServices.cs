/*
 * Declares two callback interfaces: WithLockedOrder hands an operation a lock object that offers
 * Verify for a binding and Pay for an attempt id.
 */
using System;

namespace ZenraLor.Loyalty.Core
{
    public interface IOwnedCheckoutLock { void Verify(ExecutionDispatch.Binding binding); void Pay(Guid attempt); }
    public interface IOwnedCheckoutNative
    { void WithLockedOrder(ExecutionDispatch.Binding binding, Guid attempt, Action<IOwnedCheckoutLock> operation); }
}
