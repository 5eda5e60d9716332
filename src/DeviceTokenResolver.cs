/*
 * Maps placeholder tokens to values read from one Chromeleon device and its chain of parents. Five
 * fixed tokens have their own lookups. Any other token is treated as the name of a child symbol of
 * the device, and a token that matches nothing is returned unchanged so it stays in the text.
 * Model numbers and serial numbers feed their own tokens and also the dotted device Id, which is
 * built from root to leaf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    public class DeviceTokenResolver : ITokenResolver
    {
        private static readonly string s_DriverIdPropertyName = "DriverID";
        private static readonly string s_ModelNoPropertyName = "ModelNo";

        private readonly ICmDevice m_Device;
        private readonly ICmInstrument m_Instrument;

        public DeviceTokenResolver(ICmDevice device, ICmInstrument instrument)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            m_Device = device;
            m_Instrument = instrument;
        }

        public virtual string ResolveToken(string token)
        {
            switch (token)
            {
                case "<DeviceId>": return GetDeviceId();
                case "<DeviceType>": return GetDeviceType();
                case "<DeviceDescription>": return GetDeviceDescription();
                case "<DeviceSerialNumber>": return GetDeviceSerialNumber();
                case "<DeviceModelNo>": return GetDeviceModelNo();
                default:
                    // Strips every leading < and trailing >, so <Firmware> looks up a child symbol
                    // named Firmware and returns its online value, trimmed.
                    string propertyName = token.TrimStart('<').TrimEnd('>');
                    if (TryGetDevicePropertyValue(propertyName, out string value))
                    {
                        return value.Trim();
                    }

                    break;
            }

            return token;
        }

        private bool TryGetDevicePropertyValue(string propertyName, out string propertyValue)
        {
            ICmSymbol symbol = m_Device.Child(propertyName);

            // A missing symbol and a null online value both count as not found.
            propertyValue = symbol?.OnlineValue;

            return propertyValue != null;
        }

        private string GetDeviceModelNo()
        {
            // Walks from this device up through its parents and returns the first non-blank model
            // number, so a module without one takes the model number of the device that encloses
            // it.
            for (ICmDevice device = m_Device; device != null; device = device.Parent)
            {
                string deviceModelNo = GetDeviceModelNo(device);
                if (!string.IsNullOrWhiteSpace(deviceModelNo))
                {
                    return deviceModelNo.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers the Value of the ModelNo symbol and falls back to DriverID. Blank values are
        /// skipped, and an empty string means neither is set.
        /// </summary>
        private static string GetDeviceModelNo(ICmDevice device)
        {
            ICmSymbol modelNoSymbol = device.Child(s_ModelNoPropertyName);
            if (modelNoSymbol != null && !string.IsNullOrWhiteSpace(modelNoSymbol.Value))
            {
                return modelNoSymbol.Value;
            }

            ICmSymbol driverIdSymbol = device.Child(s_DriverIdPropertyName);
            if (driverIdSymbol != null && !string.IsNullOrWhiteSpace(driverIdSymbol.Value))
            {
                return driverIdSymbol.Value;
            }

            return string.Empty;
        }

        private string GetDeviceSerialNumber()
        {
            return GetDeviceSerialNumber(m_Device);
        }

        private static string GetDeviceSerialNumber(ICmDevice device)
        {
            // SerialNumber is tried first, then SerialNo. The online value of whichever symbol
            // exists is returned, even when that value is blank or null.
            ICmSymbol serialNumberSymbol = device.Child("SerialNumber");
            if (serialNumberSymbol == null)
            {
                serialNumberSymbol = device.Child("SerialNo");
            }

            if (serialNumberSymbol == null)
            {
                return string.Empty;
            }

            return serialNumberSymbol.OnlineValue;
        }

        private string GetDeviceDescription()
        {
            return m_Device.GetAttribute("Description");
        }

        private string GetDeviceType()
        {
            // Uses the Value of the DeviceType symbol when that symbol exists, and otherwise the
            // device's Type attribute.
            ICmSymbol deviceTypeSymbol = m_Device.Child("DeviceType");
            if (deviceTypeSymbol == null)
            {
                return m_Device.GetAttribute("Type");
            }

            return deviceTypeSymbol.Value;
        }

        private string GetDeviceId()
        {
            return GetDeviceId(m_Device);
        }

        private static string GetDeviceId(ICmDevice device)
        {
            List<string> deviceIdCollection = new List<string>();
            BuildDeviceId(device, deviceIdCollection);

            return string.Join(".", deviceIdCollection);
        }

        /// <summary>
        /// Recurses to the root before adding anything, so the parts run from outermost to
        /// innermost. Each level adds its own model number, not an inherited one, and then its
        /// serial number, or its Name when the serial is blank. For example, a parent with ModelNo
        /// P1 and SerialNumber S1 that holds a child named Pump with no model or serial gives
        /// P1.S1.Pump.
        /// </summary>
        private static void BuildDeviceId(ICmDevice device, List<string> deviceIdCollection)
        {
            ICmDevice parentDevice = device.Parent;
            if (parentDevice != null)
            {
                BuildDeviceId(parentDevice, deviceIdCollection);
            }

            string deviceModelNo = GetDeviceModelNo(device);
            if (!string.IsNullOrWhiteSpace(deviceModelNo))
            {
                deviceIdCollection.Add(deviceModelNo);
            }

            string serialNumber = GetDeviceSerialNumber(device);
            if (!string.IsNullOrWhiteSpace(serialNumber))
            {
                deviceIdCollection.Add(serialNumber);
            }
            else if (!string.IsNullOrWhiteSpace(device.Name))
            {
                deviceIdCollection.Add(device.Name);
            }
        }
    }
}
