/*
 * Resolves the <Ipc> token to the host of the instrument's application URI and the <Instrument>
 * token to its name. Every other token is returned unchanged, so it stays in the text or is left
 * for other resolvers.
 */
using System;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    public class InstrumentTokenResolver : ITokenResolver
    {
        private readonly ICmInstrument m_Instrument;

        public InstrumentTokenResolver(ICmInstrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            m_Instrument = instrument;
        }

        public virtual string ResolveToken(string token)
        {
            switch (token)
            {
                case "<Ipc>": return m_Instrument.ApplicationUri.Host;
                case "<Instrument>": return m_Instrument.Name;
            }

            return token;
        }
    }
}
