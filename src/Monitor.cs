/*
 * Keeps one InstrumentMonitor for each local Chromeleon instrument. A change to the instrument
 * list restarts a two second one-shot timer. When the timer fires, the monitors are rebuilt if the
 * instrument count differs from the monitor count, and the instrument list file is saved. Access
 * to the monitor list is guarded by locking the list itself.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    /// <summary>
    /// The class for monitoring local instruments.
    /// </summary>
    public class Monitor : IDisposable
    {
        private readonly System.Timers.Timer m_UpdateTimer;
        private readonly List<InstrumentMonitor> m_InstrumentMonitors;
        private readonly ChromeleonAccess m_ChromeleonAccess;
        private bool m_Disposed;

        public Monitor(ChromeleonAccess chromeleonAccess)
        {
            m_ChromeleonAccess = chromeleonAccess;
            m_InstrumentMonitors = new List<InstrumentMonitor>();
            // The timer is not started here, so the first update runs only after the first list
            // event that adds, deletes or resets items.
            m_UpdateTimer = new System.Timers.Timer(2000);
            m_UpdateTimer.AutoReset = false;
            m_UpdateTimer.Elapsed += OnUpdateElapsed;
            m_ChromeleonAccess.InstrumentListChanged += OnInstrumentListChanged;
        }

        private void OnInstrumentListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions, deletions and resets matter; other change types, such as item
            // changes, are ignored.
            if (e.ListChangedType == ListChangedType.ItemAdded ||
                e.ListChangedType == ListChangedType.ItemDeleted ||
                e.ListChangedType == ListChangedType.Reset)
            {
                // reset the timer
                m_UpdateTimer.Stop();
                m_UpdateTimer.Start();
            }
        }

        private void OnUpdateElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var updatedInstruments = m_ChromeleonAccess.GetLocalInstruments().ToList();
                lock (m_InstrumentMonitors)
                {
                    // Only the counts are compared. With 3 monitors and 4 instruments, all 3
                    // monitors are disposed and 4 new ones are created, each starting its own
                    // connection.
                    if (updatedInstruments.Count != m_InstrumentMonitors.Count)
                    {
                        DisposeInstrumentMonitors();
                        // CreateInstrumentMonitors fetches the list again and takes the same lock;
                        // the current thread already holds that lock, so the nested lock does not
                        // block.
                        CreateInstrumentMonitors();
                    }
                }

                LocalStorage.SaveInstrumentList();
            }
            catch
            {
            }
        }

        private void DisposeInstrumentMonitors()
        {
            foreach (InstrumentMonitor monitor in m_InstrumentMonitors)
            {
                // Each Dispose waits until its instrument has disconnected, so a rebuild blocks
                // this timer thread for that long.
                ChromeleonAccess.SafeInvoke(monitor.Dispose);
            }
            m_InstrumentMonitors.Clear();
        }

        private void CreateInstrumentMonitors()
        {
            var instruments = m_ChromeleonAccess.GetLocalInstruments().ToList();
            lock (m_InstrumentMonitors)
            {
                foreach (ICmInstrument instrument in instruments)
                {
                    m_InstrumentMonitors.Add(new InstrumentMonitor(instrument));
                }
            }
        }

        protected bool Disposed
        {
            get
            {
                lock (this) { return m_Disposed; }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (!m_Disposed)
                {
                    Dispose(true);
                    m_Disposed = true;
                    GC.SuppressFinalize(this);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    m_ChromeleonAccess.InstrumentListChanged -= OnInstrumentListChanged;

                    if (m_UpdateTimer != null)
                    {
                        m_UpdateTimer.Elapsed -= OnUpdateElapsed;
                        m_UpdateTimer.Dispose();
                    }

                    // A failure anywhere in this block is swallowed and ends the remaining steps.
                    foreach (InstrumentMonitor instrumentMonitor in m_InstrumentMonitors)
                    {
                        instrumentMonitor.Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        ~Monitor()
        {
            Dispose(false);
        }

        protected void CheckDisposed()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(ToString());
            }
        }
    }
}
