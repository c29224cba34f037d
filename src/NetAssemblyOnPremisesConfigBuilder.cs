/*
 * Keeps on-premises settings as name-to-value pairs and round-trips them through XML. ToXml writes
 * each value as text with its runtime type's full name, and FromXml parses the text back into that
 * type with Convert.ChangeType. As a MarshalByRefObject it crosses into the isolated domain by
 * reference, so the runner reads Data through a proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Data;

namespace NetAssemblyEnvironment
{
    [Serializable]
    public class NetAssemblyOnPremisesConfigBuilder : MarshalByRefObject, IConfigurationBuilder
    {
        public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();

        public void FromXml(string configurationXml)
        {
            // Empty input leaves Data as is; otherwise entries are added or overwritten by name,
            // and other existing entries are kept.
            if (string.IsNullOrEmpty(configurationXml))
                return;
            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var reader = new StringReader(configurationXml))
            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var config = (ConfigDTO)serializer.Deserialize(xmlReader);
                foreach (var configEntry in config.ConfigList)
                {
                    object valueToAdd = null;
                    // An entry without a type yields null. ToXml never writes one, since it stores
                    // null as "" typed System.String, so a null comes back as an empty string.
                    if (!string.IsNullOrEmpty(configEntry.ValueType))
                    {
                        var valueType = Type.GetType(configEntry.ValueType);
                        valueToAdd = Convert.ChangeType(configEntry.ValueAsString.ToString(), valueType);
                    }

                    Data[configEntry.Name] = valueToAdd;
                }
            }
        }

        public string ToXml()
        {
            var cfg = new ConfigDTO();
            var serializer = new XmlSerializer(typeof(ConfigDTO));
            foreach (var kv in Data)
            {
                var value = kv.Value ?? "";
                // Only primitives and strings pass: decimal, DateTime and any class throw here.
                if (!value.GetType().IsPrimitive && !(value is string))
                {
                    throw new ApplicationException("Nonprimitive types are not supported");
                }

                var configEntry = new ConfigDTO.ConfigEntry
                {
                    Name = kv.Key,
                    ValueAsString = value is double || value is float ? ((IFormattable)value).ToString("R", null) : value.ToString(),
                    ValueType = value.GetType().FullName
                };
                cfg.ConfigList.Add(configEntry);
            }

            var settings = new XmlWriterSettings();
            // Entitizing keeps newline characters in values intact when the XML is read back.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (var stringWriter = new StringWriter())
            using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
            {
                serializer.Serialize(xmlWriter, cfg);
                return stringWriter.ToString();
            }
        }

        [Serializable]
        [XmlRoot(ElementName = "NetAssemblyConfig")]
        public class ConfigDTO
        {
            public List<ConfigEntry> ConfigList { get; set; } = new List<ConfigEntry>();

            public class ConfigEntry
            {
                public string Name { get; set; }

                public SensitiveString ValueAsString { get; set; }

                public string ValueType { get; set; }
            }
        }
    }
}
