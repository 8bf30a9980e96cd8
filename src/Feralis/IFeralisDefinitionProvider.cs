namespace SelroFen.Feralis
{
    public interface IFeralisDefinitionProvider
    {
        /// <summary>
        /// Looks up a FeralisDefinition by the numeric id that Feralis instances carry.
        /// </summary>
        FeralisDefinition LoadById(int id);
    }
}
