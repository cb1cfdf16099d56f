using System.Reflection;
using System.Text.Json;
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiRequests;

/// <summary>
/// POST ui-request/{RequestName}: the <see cref="UiRequestAttribute" /> record named, read from the JSON
/// body, is answered by its handler with JSON, or 204 for a Unit. Records without the attribute
/// are not reachable.
/// </summary>
public static class UiRequestEndpoint
{
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading, for both requests and
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Request and response types are known only at run time, so the generic SendAsync is closed
    /// over them by reflection.
    /// </summary>
    private static readonly MethodInfo SendMethod = typeof(UiRequestEndpoint).GetMethod(nameof(SendAsync), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Keyed by the short type name, so two attributed records with the same name make type
    /// initialization throw. A type implementing IRequest&lt;&gt; twice throws too, and one not
    /// implementing it is skipped.
    /// </summary>
    private static readonly Dictionary<string, (Type Request, Type Response, UiRequestAccess Access)> Requests = typeof(UiRequestEndpoint).Assembly.GetTypes()
        .Where(t => !t.IsAbstract && t.GetCustomAttribute<UiRequestAttribute>() != null)
        .Select(t => (Type: t, Response: t.GetInterfaces().SingleOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))))
        .Where(x => x.Response != null)
        .ToDictionary(x => x.Type.Name, x => (x.Type, x.Response!.GetGenericArguments()[0], x.Type.GetCustomAttribute<UiRequestAttribute>()!.Access));

    /// <summary>
    /// One handler instance per lifetime scope, so handlers may take scoped services.
    /// </summary>
    public static void RegisterHandlers(ContainerBuilder builder) =>
        builder.RegisterAssemblyTypes(typeof(UiRequestEndpoint).Assembly).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();

    public static void Map(IEndpointRouteBuilder endpoints) => endpoints.MapPost("ui-request/{requestName}", HandleAsync);

    private static async Task<IResult> HandleAsync(string requestName, HttpContext context)
    {
        if (!Requests.TryGetValue(requestName, out var entry))
        {
            return Results.NotFound();
        }

        // Public requests skip both checks.
        if (entry.Access != UiRequestAccess.Public)
        {
            if (context.User.Identity?.IsAuthenticated != true)
            {
                return Results.Challenge();
            }

            // Device-token sign-ins reach only All and AllowRest requests.
            if (entry.Access is not (UiRequestAccess.All or UiRequestAccess.AllowRest) && context.User.HasClaim(c => c.Type == BasicAuthenticationHandler.DeviceTokenClaim))
            {
                return Results.Forbid();
            }
        }

        // A body of "null" throws here; malformed JSON throws from the serializer.
        var request = await JsonSerializer.DeserializeAsync(context.Request.Body, entry.Request, JsonOptions, context.RequestAborted).ConfigureAwait(false)
            ?? throw new ArgumentException("The request body is empty.");
        // Invoke returns the task itself, so a handler exception surfaces on the await below
        // rather than wrapped by reflection.
        var send = (Task<object?>)SendMethod.MakeGenericMethod(entry.Request, entry.Response).Invoke(null, [context.RequestServices, request, context.RequestAborted])!;
        var response = await send.ConfigureAwait(false);
        // Both Unit types mean no result and give 204.
        return response is Shared.Unit or System.Reactive.Unit ? Results.NoContent() : Results.Json(response, JsonOptions);
    }

    private static async Task<object?> SendAsync<TRequest, TResponse>(IServiceProvider services, TRequest request, CancellationToken cancellationToken)
        where TRequest : IRequest<TResponse> =>
        await services.GetRequiredService<IRequestHandler<TRequest, TResponse>>().Handle(request, cancellationToken).ConfigureAwait(false);
}
