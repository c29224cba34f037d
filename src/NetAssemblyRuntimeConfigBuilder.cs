/*
 * Holds the template's runtime configuration: entry assembly, class and method names, a raw-output
 * flag, and a list of assemblies stored as base64 under their simple names, all serialized to and
 * from XML as one ConfigDTO. AddAssemblyFromFile reads a file's assembly name in a temporary
 * AppDomain and stores or replaces its bytes; GetAssembly and GetEntryAssembly decode them for the
 * runner. Being Serializable but not MarshalByRefObject, an instance handed to another domain
 * arrives as a copy.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

using CloudStairsFramework.Domain.Configuration;

using System.Xml.Serialization;
using CloudStairsFramework.Domain.Data;
using System.Xml;
using System.IO.Compression;
using System.Reflection;

namespace NetAssemblyEnvironment
{
    [Serializable]
    public class NetAssemblyRuntimeConfigBuilder : IConfigurationBuilder
    {
        [Serializable]
        public class AssemblyInfoDTO
        {
            public string Name { get; set; }

            public string ContentBase64 { get; set; }
        }

        [Serializable]
        public class ConfigDTO
        {
            public string EntryAssemblyName { get; set; }

            public string EntryClassName { get; set; }

            public string EntryMethodName { get; set; }

            public bool OutputsRawXml { get; set; } = false;

            public List<AssemblyInfoDTO> Assemblies { get;set;} = new List<AssemblyInfoDTO>();
        }

        /// <summary>
        /// Every property reads and writes through this object, so FromXml swapping it replaces all
        /// settings at once.
        /// </summary>
        private ConfigDTO _config = new ConfigDTO();

        

        public string EntryAssemblyName
        {
            get { return _config.EntryAssemblyName; }
            set { _config.EntryAssemblyName = value; }
        }

        public string EntryClassName
        {
            get { return _config.EntryClassName; }
            set { _config.EntryClassName = value; }
        }

        public string EntryMethodName
        {
            get { return _config.EntryMethodName; }
            set { _config.EntryMethodName = value; }
        }


        public bool OutputsRawXml
        {
            get { return _config.OutputsRawXml; }
            set { _config.OutputsRawXml = value; }
        }

        public IEnumerable<string> ListAssemblies()
        {
            return _config.Assemblies.Select(a => a.Name);
        }

        public byte[] GetEntryAssembly()
        {
            // A null or empty name throws before any lookup; a name missing from the list throws
            // after it.
            if (string.IsNullOrEmpty(EntryAssemblyName))
                throw new ApplicationException($"EntryAssemblyName is not set");
                
            var libBytes = GetAssembly(EntryAssemblyName);

            if (libBytes == null)
                throw new ApplicationException($"EntryAssembly '{EntryAssemblyName}' is not found");
            
            return libBytes;
        }

        public byte[] GetAssembly(string assemblyName)
        {
            // Names match exactly and case-sensitively; if a list read from XML holds duplicates,
            // the first one wins.
            var assemblyInfo = _config.Assemblies.Where(a => a.Name == assemblyName).FirstOrDefault();
            if (assemblyInfo == null)
                return null;
            
            return Convert.FromBase64String(assemblyInfo.ContentBase64);
        }

        public void RemoveAssembly(string assemblyName)
        {
            // Drops every entry with that name; an unknown name leaves the list unchanged.
            _config.Assemblies = _config.Assemblies.Where(a => a.Name != assemblyName).ToList();
        }

        /// <summary>
        /// Created inside the temporary domain and called through a proxy, so the assembly
        /// ReflectionOnlyLoad inspects goes away when that domain unloads.
        /// </summary>
        public class AssemblyNameFromBytes: MarshalByRefObject
        {
            public string DetermineName(byte[] assemblyBytes)
            {
                return Assembly.ReflectionOnlyLoad(assemblyBytes).GetName().Name;
            }
        }
        

        public string AddAssemblyFromFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            string assemblyName = null;
            var setup = new AppDomainSetup();
            // The temporary domain needs this assembly's directory as its base so it can create
            // AssemblyNameFromBytes there.
            setup.ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            // The GUID keeps each temporary domain's name distinct.
            var isolatedDomain = AppDomain.CreateDomain("GetAssemblyName " + Guid.NewGuid().ToString(), null, setup);
            try
            {
                var runnerType = typeof(AssemblyNameFromBytes);
                var runner = isolatedDomain.CreateInstanceAndUnwrap(runnerType.Assembly.FullName, runnerType.FullName);
                assemblyName = ((AssemblyNameFromBytes)runner).DetermineName(bytes);
            }
            finally
            {
                AppDomain.Unload(isolatedDomain);
            }

            // Re-adding a file with the same assembly name overwrites its bytes, so this method
            // never adds a second entry for a name.
            var existingAssemblyInfo = _config.Assemblies.Where(a => a.Name == assemblyName).FirstOrDefault();
            if (existingAssemblyInfo == null)
            {
                _config.Assemblies.Add(new AssemblyInfoDTO()
                {
                    Name = assemblyName,
                    ContentBase64 = Convert.ToBase64String(bytes)
                });
            }
            else
            {
                existingAssemblyInfo.ContentBase64 = Convert.ToBase64String(bytes);
            }
            return assemblyName;
        }

        private Assembly Domain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return null;
        }

        public void FromXml(string configurationXml)
        {
            if (string.IsNullOrWhiteSpace(configurationXml))
                return;

            var serializer = new XmlSerializer(typeof(ConfigDTO));
            using (var reader = new StringReader(configurationXml))
            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                // The whole ConfigDTO is replaced; elements absent from the XML keep constructor
                // defaults, such as OutputsRawXml false and an empty Assemblies list.
                _config = (ConfigDTO)serializer.Deserialize(xmlReader);
            }

        }

        public string ToXml()
        {
            var serializer = new XmlSerializer(typeof(ConfigDTO));
            var settings = new XmlWriterSettings();
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (var textWriter = new StringWriter())
            using (var xmlWriter = XmlWriter.Create(textWriter, settings))
            {
                serializer.Serialize(xmlWriter, _config);
                return textWriter.ToString();
            }
        }
    }
}
