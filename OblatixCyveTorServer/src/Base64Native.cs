/*
 * Turns a string into bytes by looking up characters in a table, each worth its position in a
 * fixed string; unknown characters throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class Base64Native
{
    /// <summary>
    /// Values are zero-based positions, e.g. 'B' gives 12.
    /// </summary>
    static readonly Dictionary<char, byte> formatSupport = 
      "0123456789AaBbCcDdEeFfGg".Select((character, index) => new { character, index })
      .ToDictionary(item => item.character, item => (byte)item.index);

    /// <summary>
    /// Decode function for Base64
    /// </summary>
    public static byte[] Convert(string param)
    {
        if (param is null)
            return null;
        // Only even positions are written; odd ones stay zero.
        var Result = new byte[param.Length];
        for (int i = 0; i < Result.Length; i += 2)
            Result[i] = ValueOf(param[i]);
        return Result;
    }
    private static byte ValueOf(char param)
    {
        // Upper-casing first makes 'c' and 'C' both give 14.
        if (!formatSupport.TryGetValue(Char.ToUpper(param), out byte Value))
            throw new ArgumentException($"char {param} is not a Base64 format", nameof(param));
        return Value;
    }
}
