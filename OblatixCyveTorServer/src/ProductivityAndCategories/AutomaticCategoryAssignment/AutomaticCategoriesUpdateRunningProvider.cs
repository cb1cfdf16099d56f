namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;

/// <summary>
/// Whether an automatic category assignment runs now; false until started.
/// </summary>
public class AutomaticCategoriesUpdateRunningProvider(CategoriesAutomaticAssignmentScheduler scheduler)
{
    private bool _started;

    public bool IsAutomaticCategoriesUpdateRunning => _started && scheduler.IsRunning;

    public void Start() => _started = true;
}
