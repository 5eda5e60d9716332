// Replacement for the signature contracts of Thermo.Adapt.Health.Contracts: only the members the monitor uses.
using System;
using System.Collections.Generic;

namespace Thermo.Adapt.Health.Contracts.Signature
{
    public class SignaturePacket
    {
        public string Provider { get; set; }

        public DateTimeOffset TimeStart { get; set; }

        public DateTimeOffset TimeEnd { get; set; }

        public List<SignatureItemBase> Facet { get; set; }
    }

    public abstract class SignatureItemBase
    {
    }

    public class DeclarationSignatureItem : SignatureItemBase
    {
        public List<DeclarationComponentItem> Declaring { get; set; }
    }

    public class DeclarationComponentItem
    {
        public string Id { get; set; }

        public string Type { get; set; }

        public string Description { get; set; }

        public string SerialNumber { get; set; }

        public string ModelNo { get; set; }

        public List<string> Components { get; set; } = new List<string>();
    }
}
