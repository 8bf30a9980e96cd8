/*
 * Names the states of the local game: idle, starting, playing and stopping.
 */
namespace SelroFen.Networking
{
    public enum LocalGameState
    {
        Idle,
        Starting,
        Playing,
        Stopping
    }
}
