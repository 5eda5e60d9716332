using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Thermo.Adapt.Health.Contracts.Signature;
using Thermo.Chromeleon.Access;
using Xunit;

namespace ChromeleonInstrumentConfigurationMonitor.Tests
{
    /// <summary>
    /// The token rules, on an instrument from the Chromeleon stand-in. One class, so CHROMELEON_INSTRUMENTS is set by one test at a time,
    /// and one after the program's tests, which read the declaration template that one of these tests changes.
    /// </summary>
    [Collection("Program")]
    public class TokenResolverTests
    {
        private readonly ICmInstrument m_Instrument;
        private readonly ICmDevice[] m_Devices;

        /// <summary>
        /// The access object is disposed at the end of the constructor; the instrument and devices
        /// stay usable because the stub keeps the parsed entries in them.
        /// </summary>
        public TokenResolverTests()
        {
            string instrumentsFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "instruments.json");
            // The Pump has SerialNo but no SerialNumber. The Valve has SerialNumber and SerialNo
            // but no ModelNo. The Motor has no attributes or symbols. Pressure has spaces around
            // its value.
            File.WriteAllText(instrumentsFile, "[ { Name: 'Rules', ApplicationUri: 'http://pc7:8080/Chromeleon', Devices: [ " +
                "{ Name: 'Pump', Attributes: { Type: 'PumpType' }, Symbols: { ModelNo: 'M1', DriverID: 'D0', SerialNo: 'S1', DeviceType: 'Gradient', Pressure: ' 250 ' }, Devices: [ " +
                "{ Name: 'Valve', Attributes: { Type: 'ValveType' }, Symbols: { DriverID: 'D2', SerialNumber: 'S2', SerialNo: 'X' }, Devices: [ { Name: 'Motor' } ] } ] } ] } ]");
            Environment.SetEnvironmentVariable("CHROMELEON_INSTRUMENTS", instrumentsFile);
            using ChromeleonAccess chromeleonAccess = ChromeleonAccess.Create();
            m_Instrument = chromeleonAccess.GetLocalInstruments().Single();
            m_Devices = m_Instrument.GetAllDevices().ToArray();
        }

        [Fact]
        public void DeviceTokenResolver_FallsBackForModelSerialNumberAndId()
        {
            // The Pump keeps its own M1, so its DriverID D0 is not used. The Valve and the Motor,
            // which have no ModelNo, are both expected to give the Valve's DriverID D2.
            Assert.Equal(new[] { "M1", "D2", "D2" }, m_Devices.Select(device => Resolve(device, "<DeviceModelNo>")));
            // The Pump's serial comes from SerialNo, the Valve's from SerialNumber rather than its
            // SerialNo X, and the Motor gets an empty string, not its parent's.
            Assert.Equal(new[] { "S1", "S2", "" }, m_Devices.Select(device => Resolve(device, "<DeviceSerialNumber>")));
            // Expected as the Pump's M1.S1, then the Valve's D2.S2, then the Motor's name, joined
            // with dots.
            Assert.Equal("M1.S1.D2.S2.Motor", Resolve(m_Devices[2], "<DeviceId>"));
        }

        [Fact]
        public void DeviceTokenResolver_ResolvesTypeAndProperties()
        {
            // The Pump's DeviceType symbol wins over its Type attribute. The Valve has no such
            // symbol and falls back to the ValveType attribute.
            Assert.Equal("Gradient", Resolve(m_Devices[0], "<DeviceType>"));
            Assert.Equal("ValveType", Resolve(m_Devices[1], "<DeviceType>"));
            // The symbol value ' 250 ' is expected trimmed, and a token naming no symbol is
            // expected to come back unchanged.
            Assert.Equal("250", Resolve(m_Devices[0], "<Pressure>"));
            Assert.Equal("<Flow>", Resolve(m_Devices[0], "<Flow>"));
        }

        [Fact]
        public void InstrumentTokenResolver_ResolvesIpcAndInstrument()
        {
            InstrumentTokenResolver resolver = new InstrumentTokenResolver(m_Instrument);
            Assert.Equal("pc7", resolver.ResolveToken("<Ipc>"));
            Assert.Equal("Rules", resolver.ResolveToken("<Instrument>"));
        }

        [Fact]
        public void Resolver_ResolvesNewIdTimesAndLeavesUnknownTokens()
        {
            Resolver resolver = new Resolver(new ITokenResolver[] { new InstrumentTokenResolver(m_Instrument) });
            DateTimeOffset timeEnd = new DateTimeOffset(2020, 5, 1, 0, 0, 0, TimeSpan.Zero);
            DateTimeOffset before = DateTimeOffset.Now;
            // <Unknown> has no resolver, so it is expected to stay in the resolved Provider, and
            // ContainsTemplateToken below is expected to find it.
            SignaturePacket first = new SignaturePacket { Provider = "<NewId>.<Instrument>.<Unknown>", TimeEnd = timeEnd };
            SignaturePacket second = new SignaturePacket { Provider = "<NewId>" };

            resolver.Resolve(first);
            resolver.Resolve(second);

            // NewId is expected as 32 lowercase hex digits, and as a different value on the second
            // packet.
            Assert.Matches("^[0-9a-f]{32}\\.Rules\\.<Unknown>$", first.Provider);
            Assert.NotEqual(first.Provider.Substring(0, 32), second.Provider);
            // TimeStart was not set and is expected to be filled with the time of resolving; the
            // TimeEnd that was set is expected to be kept.
            Assert.InRange(first.TimeStart, before, DateTimeOffset.Now);
            Assert.Equal(timeEnd, first.TimeEnd);
            Assert.True(Resolver.ContainsTemplateToken(first.Provider));
            Assert.False(Resolver.ContainsTemplateToken(second.Provider));
        }

        [Fact]
        public void DeclarationsGenerator_ResolvesEachComponentWithItsOwnDevice()
        {
            string templateFile = Path.Combine(AppContext.BaseDirectory, "Templates", "declaration.json");
            string template = File.ReadAllText(templateFile);
            // Edits the template shared with the program's tests and restores it in finally.
            // <SerialNumber> names only the raw symbol.
            File.WriteAllText(templateFile, template.Replace("<DeviceDescription>", "<SerialNumber>"));
            try
            {
                SignaturePacket declaration = new DeclarationsGenerator(m_Instrument).Generate();
                IEnumerable<DeclarationComponentItem> declaring = declaration.Facet.OfType<DeclarationSignatureItem>().Single().Declaring;
                // One component is expected per device. Only the Valve has a SerialNumber symbol,
                // so only its description resolves, to S2, and the other two keep the token.
                Assert.Equal(new[] { "<SerialNumber>", "S2", "<SerialNumber>" }, declaring.Select(component => component.Description));
            }
            finally
            {
                File.WriteAllText(templateFile, template);
            }
        }

        /// <summary>
        /// A new resolver is built for each call, bound to one device and to the instrument.
        /// </summary>
        private string Resolve(ICmDevice device, string token)
        {
            return new DeviceTokenResolver(device, m_Instrument).ResolveToken(token);
        }
    }
}
