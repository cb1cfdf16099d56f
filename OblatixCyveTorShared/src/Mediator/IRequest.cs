namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// A request answered by the one <see cref="IRequestHandler{TRequest,TResponse}" /> registered for it.
/// </summary>
public interface IRequest<TResponse>
{
}

public interface IRequestHandler<in TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Marks a response type; nothing requires it.
/// </summary>
public interface IResponse
{
}
