// Stand-in for FishNet: the Transport base component, which holds the address and port.
using UnityEngine;

namespace FishNet.Transporting
{
    /// <summary>
    /// Holds the addresses and port the game configures. Nothing is sent over a socket: the server
    /// and its clients live in one process. A client connects only to the port the server was
    /// started on.
    /// </summary>
    public abstract class Transport : MonoBehaviour
    {
        [SerializeField] private string _clientAddress = "localhost";
        [SerializeField] private string _serverBindAddressIPv4 = "0.0.0.0";
        [SerializeField] private string _serverBindAddressIPv6 = "::";
        [SerializeField] private ushort _port = 7770;
        [SerializeField] private int _mtu = 1023;

        public virtual void SetClientAddress(string address)
        {
            _clientAddress = address;
        }

        public virtual string GetClientAddress()
        {
            return _clientAddress;
        }

        public virtual void SetServerBindAddress(string address, IPAddressType addressType)
        {
            if (addressType == IPAddressType.IPv6)
                _serverBindAddressIPv6 = address;
            else
                _serverBindAddressIPv4 = address;
        }

        public virtual string GetServerBindAddress(IPAddressType addressType)
        {
            return addressType == IPAddressType.IPv6 ? _serverBindAddressIPv6 : _serverBindAddressIPv4;
        }

        public virtual void SetPort(ushort port)
        {
            _port = port;
        }

        public virtual ushort GetPort()
        {
            return _port;
        }

        /// <summary>Largest payload for a channel (0 reliable, 1 unreliable).</summary>
        public virtual int GetMTU(byte channel)
        {
            return _mtu;
        }
    }
}
