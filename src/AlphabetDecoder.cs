/*
 * Decodes text to bytes by looking up each character, upper-cased, in a table built once from a
 * localized alphabet string; a character's byte is its index in that string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class AlphabetDecoder
{
   static readonly Dictionary<char, byte> CharValues =
      LocalizedStrings.ywm(12083)
         .Select((chr, index) => new CharBytePair<char, byte>(chr, (byte) index))
         .ToDictionary(pair => pair.Char, pair => pair.Value);

   public static byte[] Decode(string text)
   {
      if(text == null)
      {
         return null;
      }

      var bytes = new byte[text.Length];
      // The start and step come from ResourceData, so any positions the loop skips keep their
      // default value of zero.
      for(var index = ResourceData.GetInt(0); index < bytes.Length; index += ResourceData.GetInt(2))
      {
         bytes[index] = DecodeChar(text[index]);
      }
      return bytes;
   }

   static byte DecodeChar(char chr)
   {
      byte value;
      // Upper-casing first makes 'a' and 'A' give the same byte, and any character outside the
      // table raises ArgumentException.
      if(!CharValues.TryGetValue(char.ToUpper(chr), out value))
      {
         throw new ArgumentException($"{LocalizedStrings.ywm(12052)}{chr}", LocalizedStrings.ywm(12272));
      }
      return value;
   }
}
