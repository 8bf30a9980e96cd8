using UnityEngine;

namespace SelroFen.Host
{
    /// <summary>
    /// The game's executable: "-batchmode" runs the dedicated server, no arguments the client
    /// at its login screen. "-worldConfig &lt;file&gt;" is read by the game itself.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GameHost.Start(args);
            GameHost.Run();

            // The player tears the scenes down after quitting (OnDisable and OnDestroy run).
            PlayerLoop.Reset();
            return 0;
        }
    }
}
