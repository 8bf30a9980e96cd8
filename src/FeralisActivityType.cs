/// <summary>
/// Declared in the global namespace, so it needs no using directive.
/// </summary>
public enum FeralisActivityType
{
    Eat,
    Drink,
    Sleep,
    Sit,
    Dig,
    Call,
    PickUp,
    Jump,
    Swim,
    Groom,
    Sneak,
    Crawl
}
