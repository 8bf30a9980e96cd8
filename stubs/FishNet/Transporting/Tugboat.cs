// Stand-in for FishNet: Tugboat, the default transport the NetworkManager adds when it has none.
namespace FishNet.Transporting.Tugboat
{
    public class Tugboat : Transport
    {
    }
}
