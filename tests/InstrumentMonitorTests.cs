using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Thermo.Chromeleon.Access;
using Xunit;

namespace ChromeleonInstrumentConfigurationMonitor.Tests
{
    public class InstrumentMonitorTests
    {
        /// <summary>
        /// There is no assertion: xUnit fails the test if the constructor throws, or if Dispose
        /// throws when the using declaration ends the method.
        /// </summary>
        [Fact]
        public void ConnectionChangeRaisedWhileConnecting_DoesNotThrow()
        {
            using InstrumentMonitor monitor = new InstrumentMonitor(new ConnectingInstrument());
        }

        /// <summary>
        /// An instrument that reports its connection changed before ConnectAsync returns.
        /// </summary>
        private class ConnectingInstrument : ICmInstrument
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string Name => "Connecting";

            public Uri ApplicationUri => null;

            public CmProgress Connection => CmProgress.NotConnected;

            public string Error => null;

            /// <summary>
            /// The event fires on the caller's thread before Task.CompletedTask is returned, so
            /// every subscribed handler runs inside this call.
            /// </summary>
            public Task ConnectAsync(object sender)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connection"));
                return Task.CompletedTask;
            }

            public Task DisconnectAsync(object sender)
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// An empty device list keeps any work that walks the devices trivial, so only the
            /// connection path is exercised.
            /// </summary>
            public IEnumerable<ICmDevice> GetAllDevices()
            {
                return Enumerable.Empty<ICmDevice>();
            }
        }
    }
}
