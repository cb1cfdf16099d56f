/*
 * Wraps a list of assignments and computes everything once in the constructor. It keeps the full
 * list, a copy without browser entries, and two flags that tell whether any non-browser assignment
 * sets a real productivity or a real category.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public class ProductivityAssignments
{
    public IReadOnlyList<Assignment> All { get; }
    public IReadOnlyList<Assignment> AllExcludingBrowsers { get; }
    public bool IsProductivityDefined { get; }
    public bool IsCategoriesDefined { get; }

    public ProductivityAssignments(IReadOnlyList<Assignment> assignments)
    {
        All = assignments;
        // A browser entry is an application group whose key Browsers.IsBrowser accepts; no other
        // group type is ever treated as a browser.
        AllExcludingBrowsers = assignments.Where(a => !IsAssignmentBrowser(a)).ToArray();
        
        // Null and Ignore both count as not defined. So an empty list, a list holding only null or
        // Ignore values, or a list holding only browser entries gives false.
        IsProductivityDefined = assignments.Any(a => IsAssignmentProductivityDefined(a) && !IsAssignmentBrowser(a));
        IsCategoriesDefined = assignments.Any(a => IsAssignmentCategoryDefined(a) && !IsAssignmentBrowser(a));
    }

    private static bool IsAssignmentProductivityDefined(Assignment assignment)
    {
        return assignment.Value.ProductivityType != null &&
               assignment.Value.ProductivityType != ProductivityType.Ignore;
    }
    
    private static bool IsAssignmentCategoryDefined(Assignment assignment)
    {
        return assignment.Value.CategoryId != null &&
               assignment.Value.CategoryId != CategoryIds.Ignore;
    }

    private static bool IsAssignmentBrowser(Assignment assignment)
    {
        return assignment.Key.Group.GroupType == AssignmentGroupType.Application && Browsers.IsBrowser(assignment.Key.Group.GroupKey);
    }
}
