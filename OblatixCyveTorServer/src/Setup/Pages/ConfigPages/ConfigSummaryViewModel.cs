/*
 * Carries one summary entry's display texts, required flag and navigation action.
 */
using Microsoft.AspNetCore.Components;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;

public record ConfigSummaryViewModel(string Title, string Value, string Description, 
    Action<NavigationManager> Action, string ButtonText, bool IsRequired = false);
