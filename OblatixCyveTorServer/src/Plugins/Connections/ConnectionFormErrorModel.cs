using Oblatix.CyveTor.Shared.EnumServices;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <param name="FieldId">Use the Id of dialog element as FieldId to display error message  underneath the field.</param>
/// <param name="Error">Use constants aggregator <see cref="FormErrorNames" /> to display error message.</param>
public record ConnectionFormErrorModel([PlString] string FieldId, [PlString] string Error);
