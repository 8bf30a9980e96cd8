// Stand-in for FishNet: GenericReader, the registry of read functions by type.
using System;

namespace FishNet.Serializing
{
    /// <summary>The read function for T, set by the generated readers at load.</summary>
    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }

        public static void SetRead(Func<Reader, T> read)
        {
            Read = read;
        }
    }
}
