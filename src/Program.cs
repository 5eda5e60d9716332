/*
 * Creates the Chromeleon access object, starts a Monitor over it and then sleeps the main thread
 * forever. Any exception raised during this is logged by CmLogger.
 */
using System;
using System.Threading;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    internal class Program
    {
        public static ChromeleonAccess ChromeleonAccess  { get; private set; }

        [STAThread]
        static void Main(string[] args)
        {
            Monitor monitor = null;
            try
            {
                ChromeleonAccess = ChromeleonAccess.Create();
                if (ChromeleonAccess != null)
                {
                    monitor = new Monitor(ChromeleonAccess);
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
               CmLogger.WriteUnhandledException(ex);
            }
            finally
            {
                // The Monitor is disposed before the access object because it unsubscribes from
                // that object's events and disconnects its instruments.
                monitor?.Dispose();
                ChromeleonAccess?.Dispose();
            }
        }
    }
}
