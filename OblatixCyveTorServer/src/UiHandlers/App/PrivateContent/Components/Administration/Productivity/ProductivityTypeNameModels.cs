/*
 * Copies a productivity type and its display name into a UI record, converting the type through
 * the extension mapping.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record ProductivityTypeNameModels(ProductivityTypeModel ProductivityType, string Name)
{
  public static ProductivityTypeNameModels Create(ProductivityTypeName productivity)
  {
    return new(productivity.ProductivityType.ToProductivityTypeModel(), productivity.Name);
  }

}
