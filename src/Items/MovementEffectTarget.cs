/*
 * Names who a movement speed effect applies to: the player, the active animal or the Feralis.
 */
namespace SelroFen.Items
{
    public enum MovementEffectTarget
    {
        Player,
        ActiveAnimal,
        Feralis
    }
}
