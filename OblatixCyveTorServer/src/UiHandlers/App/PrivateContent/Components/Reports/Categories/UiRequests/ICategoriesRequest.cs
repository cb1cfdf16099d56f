namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// The filters every categories report takes.
/// </summary>
public interface ICategoriesRequest
{
    DateOnly From { get; }

    DateOnly To { get; }

    string[] UserIds { get; }

    int? TeamId { get; }

    string DaysOfWeek { get; }

    string HoursOfDay { get; }
}
