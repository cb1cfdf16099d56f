using System;

/// <summary>
/// Converts between Base64 text and TripleDES. Both SetKey and SetIv must be called before any
/// Encrypt or Decrypt.
/// </summary>
static class SecretCipher {
  static Func<byte[]> _key;
  static Func<byte[]> _iv;

  static internal void SetKey(byte[] key) {
    // The lambda keeps the caller's array itself, so later changes to that array change the key.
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
        // Input that is not Base64 throws FormatException before any decryption is tried.
        byte[] cipherBytes = Convert.FromBase64String(cipherText);
        byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return System.Text.Encoding.UTF8.GetString(plainBytes);
      }
    }
  }

  /// <summary>
  /// Throws until both the key and the IV have been set.
  /// </summary>
  static void EnsureInitialized() {
    if (_key == null || _iv == null) {
      throw new System.InvalidOperationException(bxu.vkt(18183));
    }
  }
}
