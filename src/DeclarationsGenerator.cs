/*
 * Builds a declaration signature packet for one instrument from the declaration.json template that
 * sits next to the executing assembly. The template is deserialized and cloned, and its single
 * declaring component entry becomes a pattern for each device. The packet is first run through a
 * Resolver with the instrument token resolver. It is run again for each non-System device with
 * that device's resolver added, and a fresh clone of the pattern is resolved into that device's
 * component. Parent and child components are then linked by Id. A null result means the template
 * was missing or malformed, or its Provider was left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Thermo.Adapt.Health.Contracts.SerializationHelper;
using Thermo.Adapt.Health.Contracts.Signature;
using Thermo.Chromeleon.Access;

namespace ChromeleonInstrumentConfigurationMonitor
{
    public class DeclarationsGenerator
    {
        private static readonly string s_TemplatesContainerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templates");
        private static readonly string s_DeclarationTemplateName = "declaration.json";


        private readonly ICmInstrument m_Instrument;
        private readonly Lazy<JsonHelper> m_JsonHelper = new Lazy<JsonHelper>();

        public DeclarationsGenerator(ICmInstrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            m_Instrument = instrument;
        }

        public SignaturePacket Generate()
        {
            SignaturePacket declarationSignaturePacketTemplate = LoadDeclarationSignatureTemplate();
            // The template is null when the file is absent, unreadable or has no
            // DeclarationSignatureItem facet.
            if (declarationSignaturePacketTemplate?.Facet?.OfType<DeclarationSignatureItem>().Any() != true)
            {
                return null;
            }

            // The JSON round-trip leaves the loaded template untouched, so its Provider can still
            // be compared with the resolved one at the end.
            SignaturePacket result = Clone(declarationSignaturePacketTemplate);

            DeclarationSignatureItem facetItem = result.Facet.OfType<DeclarationSignatureItem>().First();
            // The template must carry exactly one declaring entry, because that entry is the
            // pattern copied for every device.
            if (facetItem.Declaring is null || facetItem.Declaring.Count != 1)
            {
                return null;
            }

            var componentItemTemplate = facetItem.Declaring.Single();
            facetItem.Declaring.Clear();
            InstrumentTokenResolver instrumentTokenResolver = new InstrumentTokenResolver(m_Instrument);
            Resolver resolver = new Resolver(new[] { instrumentTokenResolver });
            resolver.Resolve(result);

            List<KeyValuePair<ICmDevice, DeclarationComponentItem>> componentMap = new List<KeyValuePair<ICmDevice, DeclarationComponentItem>>();
            foreach (ICmDevice device in m_Instrument.GetAllDevices())
            {
                // Devices whose path begins with System, in any letter case, get no component, so
                // they never appear as a parent or child in PopulateComponents.
                if (device.Path.StartsWith("System", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                resolver.UpdateTokenResolvers(new List<ITokenResolver> { instrumentTokenResolver, new DeviceTokenResolver(device, m_Instrument) });
                resolver.Resolve(result);

                // Each device gets its own clone, so resolving one device's tokens does not alter
                // the pattern for the next device.
                DeclarationComponentItem componentItem = Clone(componentItemTemplate);
                resolver.Resolve(componentItem);
                componentMap.Add(new KeyValuePair<ICmDevice, DeclarationComponentItem>(device, componentItem));
            }

            facetItem.Declaring.AddRange(componentMap.Select(pair => pair.Value));

            PopulateComponents(componentMap);

            // Returns null when resolving did not change the Provider;
            // LocalStorage.SaveDeclaration later takes the instrument folder name from this value.
            return result.Provider != declarationSignaturePacketTemplate.Provider ? result : null;
        }

        private SignaturePacket LoadDeclarationSignatureTemplate()
        {
            string templateFile = Path.Combine(s_TemplatesContainerPath, s_DeclarationTemplateName);
            if (!File.Exists(templateFile))
            {
                return null;
            }

            return LoadSignatureTemplate(templateFile);
        }

        private SignaturePacket LoadSignatureTemplate(string templateFile)
        {
            if (File.Exists(templateFile))
            {
                try
                {
                    string signatureText = File.ReadAllText(templateFile);
                    // Any read or parse failure is swallowed and reported as null.
                    return m_JsonHelper.Value.Deserialize<SignaturePacket>(signatureText);
                }
                catch
                {
                }
            }

            return null;
        }

        private void PopulateComponents(List<KeyValuePair<ICmDevice, DeclarationComponentItem>> componentMap)
        {
            // For each device, collects the Ids of the entries whose device's Parent equals it.
            // For example, a device with two kept children gains both of their Ids, in list order.
            foreach (var pair in componentMap)
            {
                IEnumerable<string> components = componentMap
                                                    .Where(item => item.Key.Parent != null && item.Key.Parent.Equals(pair.Key))
                                                    .Select(item => item.Value.Id);

                pair.Value.Components.AddRange(components);
            }
        }

        private T Clone<T>(T source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            string json = m_JsonHelper.Value.SearializeJson<T>(source, Newtonsoft.Json.Formatting.None);
            return m_JsonHelper.Value.Deserialize<T>(json);
        }
    }
}
