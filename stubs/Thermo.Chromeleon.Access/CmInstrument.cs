// Stand-in for the instruments, devices and symbols of Chromeleon's Thermo.Chromeleon.Access.
// An instrument connects to Busy, or to Error where its entry in the instruments file has an "Error".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Thermo.Chromeleon.Access
{
    public enum CmProgress
    {
        NotConnected,
        Busy,
        Cancelled,
        Error
    }

    public interface ICmInstrument : INotifyPropertyChanged
    {
        string Name { get; }

        Uri ApplicationUri { get; }

        CmProgress Connection { get; }

        string Error { get; }

        Task ConnectAsync(object sender);

        Task DisconnectAsync(object sender);

        IEnumerable<ICmDevice> GetAllDevices();
    }

    public interface ICmDevice
    {
        string Name { get; }

        string Path { get; }

        ICmDevice Parent { get; }

        ICmSymbol Child(string name);

        string GetAttribute(string name);
    }

    public interface ICmSymbol
    {
        string Value { get; }

        string OnlineValue { get; }
    }

    internal class CmInstrument : ICmInstrument
    {
        private volatile Entry m_Entry;

        public CmInstrument(Entry entry)
        {
            m_Entry = entry;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name => m_Entry.Name;

        public Uri ApplicationUri => m_Entry.ApplicationUri;

        public CmProgress Connection { get; private set; }

        public string Error { get; private set; }

        public Task ConnectAsync(object sender)
        {
            return Task.Run(() =>
            {
                Error = m_Entry.Error;
                SetConnection(string.IsNullOrWhiteSpace(Error) ? CmProgress.Busy : CmProgress.Error);
            });
        }

        public Task DisconnectAsync(object sender)
        {
            return Task.Run(() => SetConnection(CmProgress.NotConnected));
        }

        public IEnumerable<ICmDevice> GetAllDevices()
        {
            return m_Entry.Devices.SelectMany(device => device.WithDescendants());
        }

        internal void Update(Entry entry)
        {
            m_Entry = entry;
        }

        internal void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetConnection(CmProgress connection)
        {
            Connection = connection;
            OnPropertyChanged("Connection");
        }

        /// <summary>
        /// An instrument as the instruments file holds it.
        /// </summary>
        internal class Entry
        {
            public string Name { get; set; }

            public Uri ApplicationUri { get; set; }

            public string Error { get; set; }

            public List<CmDevice> Devices { get; set; } = new List<CmDevice>();
        }
    }

    internal class CmDevice : ICmDevice
    {
        public string Name { get; set; }

        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> Symbols { get; set; } = new Dictionary<string, string>();

        public List<CmDevice> Devices { get; set; } = new List<CmDevice>();

        public ICmDevice Parent { get; private set; }

        public string Path => Parent == null ? Name : Parent.Path + "." + Name;

        public ICmSymbol Child(string name)
        {
            return Symbols.TryGetValue(name, out string value) ? new CmSymbol(value) : null;
        }

        public string GetAttribute(string name)
        {
            return Attributes.TryGetValue(name, out string value) ? value : null;
        }

        internal IEnumerable<CmDevice> WithDescendants()
        {
            return new[] { this }.Concat(Devices.SelectMany(device => device.WithDescendants()));
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            foreach (CmDevice device in Devices)
            {
                device.Parent = this;
            }
        }
    }

    internal class CmSymbol : ICmSymbol
    {
        public CmSymbol(string value)
        {
            Value = value;
        }

        public string Value { get; }

        // the instruments file holds one value, so the online value is that value too
        public string OnlineValue => Value;
    }
}
