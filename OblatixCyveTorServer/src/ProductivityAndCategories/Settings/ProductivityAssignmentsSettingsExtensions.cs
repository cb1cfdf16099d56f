/*
 * Reads the "productivityAndCategories.assignments" global setting as an array of
 * AssignmentSettings records.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public static class ProductivityAssignmentsSettingsExtensions
{
  public static AssignmentSettings[] GetAssignmentSettings(
    this IGlobalAppSettingsSnapshot settings)
  {
    return settings.GetArray<AssignmentSettings>("productivityAndCategories.assignments");
  }
}
