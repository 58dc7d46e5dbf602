/// <summary>
/// A character and the value it stands for (AlphabetDecoder's alphabet).
/// </summary>
readonly record struct CharBytePair<TChar, TValue>(TChar Char, TValue Value);
