// Stand-in for FishNet: SyncVar, a value the server sets and observers read (one shared value here).
using System;

namespace FishNet.Object.Synchronizing
{
    /// <summary>Holds a value; OnChange gets the previous value, the next value and whether this is the server.</summary>
    public class SyncVar<T>
    {
        private T _value;

        public SyncVar()
        {
        }

        public SyncVar(T initialValue)
        {
            _value = initialValue;
        }

        public event Action<T, T, bool> OnChange;

        public T Value
        {
            get => _value;
            set
            {
                T previous = _value;
                _value = value;
                if (!Equals(previous, value))
                    OnChange?.Invoke(previous, value, true);
            }
        }
    }
}
