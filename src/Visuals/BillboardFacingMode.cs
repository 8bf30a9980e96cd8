/*
 * Two billboard facing modes. YAxisOnly is zero and so is the default.
 */
namespace SelroFen.Visuals
{
    public enum BillboardFacingMode
    {
        YAxisOnly,
        FullCamera
    }
}
