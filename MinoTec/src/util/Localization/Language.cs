/*
 * Lists the selectable interface languages; underlying values follow declaration order from zero.
 */
namespace MinoTec.util.Localization
{
    public enum Language
    {
        English,
        Spanish,
        Russian,
        Ukrainian,
        Polish,
        French,
        German
    }
}
