// Stand-in for FishNet: CollectionCaches (GameKit.Dependencies.Utilities), reusable lists.
using System.Collections.Generic;

namespace GameKit.Dependencies.Utilities
{
    public static class CollectionCaches<T>
    {
        private static readonly Stack<List<T>> Lists = new Stack<List<T>>();

        public static List<T> RetrieveList()
        {
            return Lists.Count > 0 ? Lists.Pop() : new List<T>();
        }

        public static void Store(List<T> list)
        {
            if (list == null)
                return;
            list.Clear();
            Lists.Push(list);
        }
    }
}
