// A plain stand-in for the host framework's boot runner: only what the environment calls.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CloudStairsBootRunner
{
    /// <summary>
    /// Loads an environment's assembly into the domain it is created in, from content that the
    /// host holds in memory: an element for each assembly, with its name attribute and its base64
    /// bytes.
    /// </summary>
    public class AppDomainRunner : MarshalByRefObject
    {
        /// <summary>
        /// Null unless the host holds the environment's assemblies in memory.
        /// </summary>
        public static string RuntimeContent { get; set; }

        public static string PdbLocation { get; set; }

        public void Load(string content, string pdbLocation, string assemblyName)
        {
            var asmXElement = XElement.Parse(content).DescendantsAndSelf().First(e => (string)e.Attribute("name") == assemblyName);
            var pdbPath = pdbLocation == null ? null : Path.Combine(pdbLocation, assemblyName + ".pdb");
            if (File.Exists(pdbPath))
            {
                AppDomain.CurrentDomain.Load(Convert.FromBase64String(asmXElement.Value), File.ReadAllBytes(pdbPath));
            }
            else
            {
                AppDomain.CurrentDomain.Load(Convert.FromBase64String(asmXElement.Value));
            }
        }
    }
}
