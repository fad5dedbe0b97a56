// Stand-in for Plugin.Connectivity: connectivity is read from this machine's network interfaces,
// and ConnectivityChanged is raised when the machine's network changes the answer.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// These args carry nothing here. In Plugin.Connectivity they report IsConnected, so handlers
    /// read CrossConnectivity.Current.IsConnected instead.
    /// </summary>
    public class ConnectivityChangedEventArgs : EventArgs
    {
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public sealed class ConnectivityImplementation
    {
        readonly object gate = new object();
        EventHandler<ConnectivityChangedEventArgs> connectivityChanged;
        bool lastConnected;

        internal ConnectivityImplementation()
        {
        }

        /// <summary>True while any network interface other than loopback is up.</summary>
        public bool IsConnected =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        /// <summary>The machine's network is watched only while someone listens.</summary>
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
        {
            add
            {
                lock (gate)
                {
                    if (connectivityChanged == null)
                    {
                        lastConnected = IsConnected;
                        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
                    }
                    connectivityChanged += value;
                }
            }
            remove
            {
                lock (gate)
                {
                    connectivityChanged -= value;
                    if (connectivityChanged == null)
                    {
                        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
                    }
                }
            }
        }

        void OnNetworkChanged(object sender, EventArgs e)
        {
            EventHandler<ConnectivityChangedEventArgs> handlers;
            lock (gate)
            {
                bool connected = IsConnected;
                if (connected == lastConnected)
                    return;
                lastConnected = connected;
                handlers = connectivityChanged;
            }
            handlers?.Invoke(this, new ConnectivityChangedEventArgs());
        }
    }
}
