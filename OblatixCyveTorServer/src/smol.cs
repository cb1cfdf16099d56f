using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

static class SecretCipher {
  static Func<byte[]> _key;
  static Func<byte[]> _iv;

  static internal void SetKey(byte[] key) {
    _key = () => key;
  }

  static internal void SetIv(byte[] iv) {
    _iv = () => iv;
  }

  static internal string Encrypt(string plainText) {
    EnsureInitialized();
    using (System.Security.Cryptography.TripleDES tripleDes = System.Security.Cryptography.TripleDES.Create()) {
      using (System.Security.Cryptography.ICryptoTransform encryptor = tripleDes.CreateEncryptor(_key(), _iv())) {
        byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        return System.Convert.ToBase64String(cipherBytes);
      }
    }
  }

  static internal string Decrypt(string cipherText) {
    EnsureInitialized();
    using (System.Security.Cryptography.TripleDES tripleDes = System.Security.Cryptography.TripleDES.Create()) {
      using (System.Security.Cryptography.ICryptoTransform decryptor = tripleDes.CreateDecryptor(_key(), _iv())) {
        byte[] cipherBytes = Convert.FromBase64String(cipherText);
        byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
      }
    }
  }

  static void EnsureInitialized() {
    if (_key == null || _iv == null) {
      throw new System.InvalidOperationException(bxu.vkt(18183));
    }
  }
}

namespace Oblatix.CyveTor.Server {
  public static class EnumerableExtensions {
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection) {
      return collection == null || collection.Count == 0;
    }
  }

  public class ErrorHelper {
    readonly Oblatix.CyveTor.Shared.Timelines.ITimelineService _timelineService;
    readonly Oblatix.CyveTor.Shared.Users.IUserDatabase _userDatabase;

    public ErrorHelper(Oblatix.CyveTor.Shared.Timelines.ITimelineService timelineService, Oblatix.CyveTor.Shared.Users.IUserDatabase userDatabase) {
      _timelineService = timelineService;
      _userDatabase = userDatabase;
    }

    public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken) {
      var pair = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      if (pair == null) {
        return $"Error on timeline {timelineKey}. {ex}";
      }

      return $"Error on timeline {pair.Item1}, {pair.Item2}, {pair.Item3}, {pair.Item4}. {ex}";
    }

    async Task<Tuple<string, string, string, string>?> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken) {
      try {
        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        if (timeline is null) {
          return null;
        }

        var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);

        var user = users.SingleOrDefault();
        return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
      } catch (Exception ex) {
        Oblatix.CyveTor.Shared.Logging.ApplicationLog.WriteError(ex);
        return null;
      }
    }
  }
}
