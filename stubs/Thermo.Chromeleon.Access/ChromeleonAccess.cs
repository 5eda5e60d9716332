// Stand-in for Chromeleon's Thermo.Chromeleon.Access, which owns and drives the instruments and is not rebuilt here.
// The local instruments are read from the JSON file named by the environment variable CHROMELEON_INSTRUMENTS,
// and read again whenever that file is written or replaced.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Thermo.Chromeleon.Access
{
    public class ChromeleonAccess : IDisposable
    {
        private readonly string m_InstrumentsFile;
        private readonly FileSystemWatcher m_Watcher;
        private readonly object m_Lock = new object();
        private List<CmInstrument> m_Instruments = new List<CmInstrument>();
        private ListChangedEventHandler m_InstrumentListChanged;

        private ChromeleonAccess(string instrumentsFile)
        {
            m_InstrumentsFile = Path.GetFullPath(instrumentsFile);
            Load();

            // editors and "sed -i" replace the file instead of writing it
            m_Watcher = new FileSystemWatcher(Path.GetDirectoryName(m_InstrumentsFile), Path.GetFileName(m_InstrumentsFile));
            m_Watcher.Changed += OnInstrumentsFileChanged;
            m_Watcher.Created += OnInstrumentsFileChanged;
            m_Watcher.Renamed += OnInstrumentsFileChanged;
            m_Watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A new subscriber is told the current list at once.
        /// </summary>
        public event ListChangedEventHandler InstrumentListChanged
        {
            add
            {
                m_InstrumentListChanged += value;
                value(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
            }
            remove
            {
                m_InstrumentListChanged -= value;
            }
        }

        public static ChromeleonAccess Create()
        {
            string instrumentsFile = Environment.GetEnvironmentVariable("CHROMELEON_INSTRUMENTS");
            if (string.IsNullOrWhiteSpace(instrumentsFile))
            {
                throw new InvalidOperationException("CHROMELEON_INSTRUMENTS does not name the instruments file.");
            }

            return new ChromeleonAccess(instrumentsFile);
        }

        public static void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }

        public IEnumerable<ICmInstrument> GetLocalInstruments()
        {
            lock (m_Lock)
            {
                return m_Instruments.ToArray();
            }
        }

        public void Dispose()
        {
            m_Watcher.Dispose();
        }

        private void OnInstrumentsFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                Load();
            }
            catch
            {
                // the file is half written: the next event reads it again
                return;
            }

            m_InstrumentListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        private void Load()
        {
            List<CmInstrument.Entry> entries = JsonConvert.DeserializeObject<List<CmInstrument.Entry>>(File.ReadAllText(m_InstrumentsFile));
            List<CmInstrument> kept = new List<CmInstrument>();
            lock (m_Lock)
            {
                List<CmInstrument> instruments = new List<CmInstrument>();
                foreach (CmInstrument.Entry entry in entries)
                {
                    CmInstrument instrument = m_Instruments.FirstOrDefault(item => item.Name == entry.Name);
                    if (instrument == null)
                    {
                        instrument = new CmInstrument(entry);
                    }
                    else
                    {
                        instrument.Update(entry);
                        kept.Add(instrument);
                    }

                    instruments.Add(instrument);
                }

                m_Instruments = instruments;
            }

            foreach (CmInstrument instrument in kept)
            {
                instrument.OnPropertyChanged("SymbolTable");
            }
        }
    }
}
