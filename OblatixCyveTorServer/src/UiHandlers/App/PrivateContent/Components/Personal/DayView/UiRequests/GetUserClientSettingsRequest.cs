/*
 * Returns one client setting for the current user: whether tracked data and screenshots may be
 * deleted. The handler looks up the user's cached client settings by user id and deserializes that
 * JSON into ClientSettingsDto. UserClientSettingsModel then reduces it to a single flag with
 * permissive defaults. The work is synchronous, and the response is wrapped in a completed task.
 */
using System.Text.Json;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.EventProject)]
public record GetUserClientSettingsRequest() : IRequest<GetUserClientSettingsResponse>;

public record GetUserClientSettingsResponse(UserClientSettingsModel UserClientSettings);

public record UserClientSettingsModel(bool AllowDeleteTrackedDataAndScreenshots)
{
    /// <summary>
    /// Deletion is allowed by default: a null DTO, a null Tracking section or a null flag all give
    /// true. Only an explicit false in the stored settings turns it off.
    /// </summary>
    public static UserClientSettingsModel CreateFromClientSettingsDto(ClientSettingsDto? clientSettings) =>
        clientSettings != null
            ? new UserClientSettingsModel(
                AllowDeleteTrackedDataAndScreenshots: clientSettings.Tracking?.AllowDeleteTrackedDataAndScreenshots ??
                                                      true)
            : new UserClientSettingsModel(AllowDeleteTrackedDataAndScreenshots: true);
}

public class GetUserClientSettingsRequestHandler
    : IRequestHandler<GetUserClientSettingsRequest, GetUserClientSettingsResponse>
{
    private readonly IClientSettingsCache _clientSettingsCache;
    private readonly IUserAccessor _userAccessor;

    public GetUserClientSettingsRequestHandler(IUserAccessor userAccessor, IClientSettingsCache clientSettingsCache)
    {
        _userAccessor = userAccessor;
        _clientSettingsCache = clientSettingsCache;
    }

    public Task<GetUserClientSettingsResponse> Handle(GetUserClientSettingsRequest request,
        CancellationToken cancellationToken)
    {
        var cacheContent = _clientSettingsCache.Get(_userAccessor.User.UserId);
        // Property names are matched ignoring case, so a key like "tracking" still binds to
        // Tracking. JSON that is the literal null produces a null DTO, which falls back to the
        // defaults above.
        var deserialized =
            JsonSerializer.Deserialize<ClientSettingsDto>(cacheContent.Content,
                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
        return Task.FromResult(
            new GetUserClientSettingsResponse(UserClientSettingsModel.CreateFromClientSettingsDto(deserialized)));
    }
}
