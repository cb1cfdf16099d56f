using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server {
  public static class EnumerableExtensions {
    /// <summary>
    /// NotNullWhen(false) lets the compiler treat the list as non-null after a false result.
    /// </summary>
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection) {
      return collection == null || collection.Count == 0;
    }
  }
}
