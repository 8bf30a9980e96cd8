/*
 * Passes an address and port to whatever transport FishNet's TransportManager holds. It uses
 * reflection, so any transport that exposes methods with the expected names works without a
 * compile-time reference to its type. Configure sets the client address, then the server bind
 * address if requested, then the port, and logs the payload MTUs of channels 0 and 1. Methods the
 * transport lacks are skipped silently, and exceptions thrown by the invoked methods are logged as
 * warnings instead of propagating.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Transporting;
using UnityEngine;

namespace SelroFen.Networking
{
    public static class FishNetTransportConfigurator
    {
        public static void Configure(string address, ushort port, bool configureServer = true)
        {
            // The null-conditional covers a missing TransportManager as well as a missing
            // transport; either way nothing is changed.
            Transport transport = InstanceFinder.TransportManager?.Transport;
            if (transport == null)
            {
                Debug.LogWarning("No FishNet transport found. Add Tugboat or another UDP transport to NetworkManager.");
                return;
            }

            TryInvoke(transport, "SetClientAddress", address);
            if (configureServer)
            {
                TrySetServerBindAddress(transport, address);
            }

            TryInvoke(transport, "SetPort", port);
            Debug.Log(
                $"Configured transport {transport.GetType().Name} address={address} port={port}; " +
                $"reliablePayloadMtu={transport.GetMTU(0)}, " +
                $"unreliablePayloadMtu={transport.GetMTU(1)}.");
        }

        /// <summary>
        /// Searches every public and non-public instance method instead of calling GetMethod, so an
        /// overload with extra parameters is accepted. The first method named SetServerBindAddress
        /// with at least one parameter is used.
        /// </summary>
        private static void TrySetServerBindAddress(Transport transport, string address)
        {
            System.Reflection.MethodInfo method = transport
                .GetType()
                .GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "SetServerBindAddress" && m.GetParameters().Length >= 1);

            if (method == null)
            {
                return;
            }

            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            args[0] = address;
            // Fills each parameter after the address with its declared default if it has one.
            // Otherwise an enum gets its first declared value, another value type gets default(T),
            // and a reference type gets null. Example: a second, enum-typed parameter with no
            // default receives that enum's first member.
            for (int i = 1; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (parameters[i].HasDefaultValue)
                {
                    args[i] = parameters[i].DefaultValue;
                }
                else if (type.IsEnum)
                {
                    args[i] = Enum.GetValues(type).GetValue(0);
                }
                else
                {
                    args[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
            }

            try
            {
                method.Invoke(transport, args);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not call {transport.GetType().Name}.SetServerBindAddress: {exception.Message}");
            }
        }

        /// <summary>
        /// Looks the method up by name only and passes the arguments unchanged. If the target has
        /// no such method, nothing happens.
        /// </summary>
        private static void TryInvoke(object target, string methodName, params object[] args)
        {
            var method = target.GetType().GetMethod(
                methodName,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, args);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not call {target.GetType().Name}.{methodName}: {exception.Message}");
            }
        }
    }
}
