namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

/// <summary>
/// Members match SaveAutoTagSettingsAutoTagModelType name for name and in order, so their numeric
/// values match; change both together.
/// </summary>
public enum GetAutoTagSettingsAutoTagModelType
{
    Regular,
    Absorb,
    Append,
    Prepend,
    Default2,
}

/// <summary>
/// Kept in the same order as SaveAutoTagSettingsAutoTagModelApplyTo for the same reason.
/// </summary>
public enum GetAutoTagSettingsAutoTagModelApplyTo
{
    All,
    Selected,
    NotSelected,
    NextEvent,
}

public enum SaveAutoTagSettingsAutoTagModelType
{
    Regular,
    Absorb,
    Append,
    Prepend,
    Default2,
}

public enum SaveAutoTagSettingsAutoTagModelApplyTo
{
    All,
    Selected,
    NotSelected,
    NextEvent,
}
