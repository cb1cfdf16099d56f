using System.ComponentModel.DataAnnotations;

namespace Oblatix.CyveTor.Shared;

public static class AssertExtensions
{
    /// <summary>
    /// Throws for null; with <paramref name="validateMembers" /> also for members that break
    /// their validation attributes.
    /// </summary>
    public static void AssertIsNotNull<T>(this T? value, bool validateMembers = false)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(value);
        if (validateMembers)
        {
            Validator.ValidateObject(value, new ValidationContext(value), true);
        }
    }
}
