namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Productivity;

/// <summary>
/// What a productivity and categories day timeline groups the activities by.
/// </summary>
public enum ProductivityAndCategoriesType
{
    Productivity,
    Categories,
}
