/*
 * Keeps one instrument connected and republishes its declaration after its connection or symbol
 * table changes. The constructor subscribes to property changes, starts connecting and arms a
 * one-shot timer. A property change marks the instrument outdated and restarts the timer. Each
 * timer run either reconnects or, when the instrument is outdated, publishes and saves the
 * instrument list, and then re-arms the timer. The property-change handler and the timer thread
 * share the m_IsWorking and m_IsOutdated flags.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    /// <summary>
    /// A class for monitoring an instrument status and update its declaration.
    /// </summary>
    public class InstrumentMonitor : IDisposable
    {
        private static readonly TimeSpan s_DefaultWorkInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan s_MaxWorkInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan s_MaxReconnectTime = TimeSpan.FromMinutes(1);
        private readonly ICmInstrument m_Instrument;
        private readonly System.Timers.Timer m_WorkTimer;
        private TimeSpan m_WorkInterval = s_DefaultWorkInterval;
        private volatile bool m_IsWorking;
        private volatile bool m_IsOutdated;
        /// <summary>
        /// Holds the time of the last connect attempt, which keeps reconnects at least
        /// s_MaxReconnectTime apart.
        /// </summary>
        private DateTime m_ConnectDateTime;
        private bool m_Disposed;

        public ICmInstrument Instrument => m_Instrument;

        public InstrumentMonitor(ICmInstrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            m_Instrument = instrument;
            m_WorkTimer = new System.Timers.Timer(m_WorkInterval.TotalMilliseconds);
            // The timer fires once per start, and each run re-arms it in its finally block, so the
            // timer alone never overlaps runs.
            m_WorkTimer.AutoReset = false;
            m_WorkTimer.Elapsed += OnWorkTimerElapsed;

            m_Instrument.PropertyChanged += OnInstrumentPropertyChanged;
            m_ConnectDateTime = DateTime.UtcNow;
            m_Instrument.ConnectAsync(this);
            m_WorkTimer.Start();
        }

        private void OnWorkTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // m_IsWorking drops a run that starts while another run is still in progress.
            if (m_IsWorking || Disposed)
            {
                return;
            }

            m_IsWorking = true;
            var newInterval = m_WorkInterval;

            try
            {
                m_WorkTimer.Stop();

                if (m_Instrument.Connection == CmProgress.NotConnected || m_Instrument.Connection == CmProgress.Error)
                {
                    // try to reconnect once a minute
                    if (!string.IsNullOrWhiteSpace(m_Instrument.Error) && DateTime.UtcNow - m_ConnectDateTime > s_MaxReconnectTime)
                    {
                        m_ConnectDateTime = DateTime.UtcNow;
                        m_Instrument.ConnectAsync(this);
                        newInterval = s_DefaultWorkInterval;
                        return;
                    }
                }


                if (m_IsOutdated)
                {
                    // The flag is cleared before publishing, so a change that arrives during the
                    // work sets it again and triggers another run.
                    m_IsOutdated = false;

                    switch (m_Instrument.Connection)
                    {
                        // A declaration is generated only while Connection is Busy; the other
                        // states fall straight through to saving the instrument list.
                        case CmProgress.Busy:
                            PublishDeclaration(m_Instrument);
                            break;

                        case CmProgress.Cancelled:
                            break;
                        case CmProgress.Error:
                            break;
                        case CmProgress.NotConnected:
                            break;
                    }

                    LocalStorage.SaveInstrumentList();
                }

                newInterval = s_DefaultWorkInterval;
            }
            catch
            {
                // increase work interval to avoid spamming errors
                newInterval = m_WorkInterval + s_DefaultWorkInterval;
                // Each consecutive failure adds two seconds to the interval, giving 2, 4, 6 and so
                // on up to the 30 second cap. Any successful run sets it back to two seconds.
                if (newInterval > s_MaxWorkInterval)
                {
                    newInterval = s_MaxWorkInterval;
                }
            }
            finally
            {
                // Once the monitor is disposed, the timer is not restarted.
                if (!Disposed)
                {
                    if (m_WorkInterval != newInterval)
                    {
                        m_WorkInterval = newInterval;
                        m_WorkTimer.Interval = m_WorkInterval.TotalMilliseconds;
                    }

                    m_WorkTimer.Start();
                    m_IsWorking = false;
                }
            }
        }

        private void OnInstrumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Connection" || e.PropertyName == "SymbolTable")
            {
                m_IsOutdated = true;
                // Stop followed by Start restarts the countdown, so a burst of changes leads to
                // one run an interval after the last change. During a run, the finally block
                // re-arms the timer instead.
                if (!m_IsWorking)
                {
                    m_WorkTimer.Stop();
                    m_WorkTimer.Start();
                }
            }
        }

        private void PublishDeclaration(ICmInstrument instrument)
        {
            // Failures while generating or saving are swallowed here, so they never reach the
            // error back-off in the timer handler.
            try
            {
                var generator = new DeclarationsGenerator(instrument);
                var declaration = generator.Generate();
                if (declaration != null)
                {
                    LocalStorage.SaveDeclaration(declaration);
                }
            }
            catch
            { }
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
                m_WorkTimer.Elapsed -= OnWorkTimerElapsed;
                m_WorkTimer.Stop();
                m_Instrument.PropertyChanged -= OnInstrumentPropertyChanged;
                m_Instrument.DisconnectAsync(null);
                // Blocks, polling every 10 ms, until the instrument reports Error or NotConnected
                // after the disconnect request.
                while (m_Instrument.Connection != CmProgress.Error && m_Instrument.Connection != CmProgress.NotConnected)
                {
                    Thread.Sleep(10);
                }
                m_WorkTimer.Dispose();
            }
        }

        ~InstrumentMonitor()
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
