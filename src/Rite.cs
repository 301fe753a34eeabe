/*
 * Declares a two-member enumeration naming the kinds of rite.
 */
namespace Blot;

public enum Rite
{
    /// <summary>
    /// Restock has underlying value 0, so it is the default.
    /// </summary>
    Restock,
    Regrowth
}
