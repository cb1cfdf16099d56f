namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

/// <summary>
/// The kinds of group the client-settings picker offers, numbered as the report group types.
/// </summary>
public enum PickerGroupType
{
    Application = 1,
    Document = 2,
    WebSite = 3,
}
