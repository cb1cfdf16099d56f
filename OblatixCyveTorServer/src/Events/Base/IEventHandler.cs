using Autofac;

namespace Oblatix.CyveTor.Server.Events.Base;

public interface IEventHandler<in TEvent>
{
    Task HandleAsync(TEvent domainEvent);
}

/// <summary>
/// Runs every registered <see cref="IEventHandler{TEvent}" /> of an event, one after another.
/// </summary>
public class EventDispatcher(ILifetimeScope scope)
{
    public async Task DispatchAsync<TEvent>(TEvent domainEvent)
    {
        foreach (var handler in scope.Resolve<IEnumerable<IEventHandler<TEvent>>>())
        {
            await handler.HandleAsync(domainEvent).ConfigureAwait(false);
        }
    }
}
