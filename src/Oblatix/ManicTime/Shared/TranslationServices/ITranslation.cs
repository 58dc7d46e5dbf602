namespace Oblatix.ManicTime.Shared.TranslationServices;

/// <summary>
/// The reader's language, handed to whatever words a text for that reader.
/// </summary>
public interface ITranslation
{
}
