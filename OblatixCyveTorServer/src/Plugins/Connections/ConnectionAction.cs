using Oblatix.CyveTor.Shared.EnumServices;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <param name="Name">
///     Gets unique name for connection option. This does NOT have to start with 'this.Connection.Name'. The
///     'this.Connection.Name.' is added automatically if necessary.
/// </param>
/// <param name="Url">Gets url to the action that is performed when end user selects this action.</param>
/// <param name="Type"></param>
/// <param name="Warning">
///     Gets warning message that is displayed to the users in the modal dialog before running
///     action. You can change Title and OK button label in your translation file under 'this.Connection.Name.ActionUrl'
///     keys.
///     This warning is helpful when actions are destructive (e.g. Uploading before change of system state)
/// </param>
/// <param name="ToastMessage">
///     Gets toast messages with success message that is displayed to the user when action succeeds.
///     This message can be left out, and instead you can return new URL to redirect to after action with
///     'Message(message, success, newUrl)'
/// </param>
/// <param name="ErrorModel">Gets model with <see cref="ConnectionFormErrorModel" /> records. </param>
public record ConnectionAction(
    [PlString] string Name,
    [PlString] string Url,
    [PlString] ConnectionActionType? Type,
    [PlString] string? Warning = null,
    [PlString] string? ToastMessage = null,
    object? ErrorModel = null
);
