/*
 * Runs a guest method inside the isolated AppDomain and returns its output as a string. Run hooks
 * dependency resolution, loads the entry assembly from the template's bytes and creates the entry
 * class with its parameterless constructor. It builds the argument list by feeding each parameter
 * name to EntryPointMapping, whose handlers supply the input document, variables, a copy of the
 * on-premises data or callbacks into the RunController. A string result goes back unchanged when
 * raw output is set; any other result is serialized with NetDataContractSerializer.
 */
using CloudStairsFramework.Domain.Runtime;
using NetAssemblyEnvironment.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Trace = System.Diagnostics.Trace;

namespace NetAssemblyEnvironment.Infrastructure
{
    public class NetAppDomainRunner : MarshalByRefObject
    {
        /// <summary>
        /// A null lease keeps the remoting proxy held by the calling domain from expiring during
        /// long runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string Run(NetAssemblyRuntimeConfigBuilder templateSettings, NetAssemblyOnPremisesConfigBuilder onPremisesSettings, NetAssemblyRuntime.RunController runController, string inputDocument, IDictionary<string, object> inputVariables)
        {
            runController.WriteStdOut("Run started");
            // Cancellation is checked here only; later it reaches the guest solely if one of its
            // parameters maps to the cancellation callback.
            if (runController.IsCancellationRequested())
                throw new System.Threading.Tasks.TaskCanceledException();

            // Lookup order: an assembly with the same simple name already in this domain, then
            // bytes stored in the template, then a .dll of that name in the current directory;
            // returning null means the load fails.
            AppDomain.CurrentDomain.AssemblyResolve += (_, requestedAssembly) => {
                var assemblyName = new AssemblyName(requestedAssembly.Name);
                // Only simple names are compared, so a request for any version of Foo is satisfied
                // by whichever Foo is already loaded.
                var res = AppDomain.CurrentDomain.GetAssemblies().Where(loadedAssembly => loadedAssembly.GetName().Name == assemblyName.Name).FirstOrDefault();
                if (res == null)
                {
                    var asmBytes = templateSettings.GetAssembly(assemblyName.Name);
                    if (asmBytes != null)
                    {
                        res = AppDomain.CurrentDomain.Load(asmBytes);
                    }
                }
                if (res == null)
                {
                    var nearbyPath = Path.Combine(Environment.CurrentDirectory, assemblyName.Name + ".dll");
                    if (File.Exists(nearbyPath))
                    {
                        res = AppDomain.CurrentDomain.Load(File.ReadAllBytes(nearbyPath));
                    }
                }
                Trace.TraceInformation($"AssemblyResolve: {requestedAssembly.Name} required by {requestedAssembly.RequestingAssembly}: {res} ...");
                return res;
            };

            var entryAssemblyBytes = templateSettings.GetEntryAssembly();
            var asm = AppDomain.CurrentDomain.Load(entryAssemblyBytes);

            var className = templateSettings.EntryClassName;
            var cls = asm.GetType(className);
            if (cls == null)
                throw new ApplicationException($"entry '{className}' class is not found ");

            var methodName = templateSettings.EntryMethodName;
            // GetMethod by name finds public methods only and throws AmbiguousMatchException when
            // the name is overloaded.
            var mtd = cls.GetMethod(methodName);
            if (mtd == null)
            {
                throw new ApplicationException($"method '{methodName}' class is not found ");
            }

            var instance = Activator.CreateInstance(cls);
            var entryMethodArgs = new List<object>();
            var methodParams = mtd.GetParameters();

            var mapping = new EntryPointMapping();

            // Each handler appends exactly one value, so entryMethodArgs ends with one entry per
            // parameter, in parameter order.
            mapping.OnInputDocument += () => { entryMethodArgs.Add(inputDocument); };
            mapping.OnInputVariables += () => { entryMethodArgs.Add(inputVariables); };
            mapping.OnInputOnPremisesVariables += () => { entryMethodArgs.Add(new Dictionary<string, object>(onPremisesSettings.Data)); };
            mapping.OnWriteStdOutFnc += () => { entryMethodArgs.Add((Action<string>)(runController.WriteStdOut)); };
            mapping.OnSendEventFnc += () => {
                entryMethodArgs.Add((Action<string, string[]>)(
                    (string eventName, string[] eventData) => {
                        runController.SendEvent(new BusinessEvent(eventName, eventData));
                    }));
            };
            mapping.OnCancellationRequestedFnc += () => { entryMethodArgs.Add((Func<bool>)runController.IsCancellationRequested); };
            // Example: for SampleGuestFullFeatured.Run, inputDocument, inputVariables and
            // writeStdOut map to their handlers. cancellationToken lacks "Req", so null is
            // appended and Invoke passes default(CancellationToken).
            mapping.OnDefault += () => { entryMethodArgs.Add(null); };
            foreach (var param in methodParams)
            {
                mapping.MapParameters(param.Name);
            }
            var result = mtd.Invoke(instance, entryMethodArgs.ToArray());
            if (templateSettings.OutputsRawXml && result is string)
            {
                return (string)result;
            }
            return SerializeOutput(result);
        }

        private static string SerializeOutput(dynamic res)
        {
            // The serializer embeds .NET type names in the XML; the stream is rewound after
            // writing so the reader starts at the first byte.
            var dcs = new System.Runtime.Serialization.NetDataContractSerializer();
            using (var memStream = new MemoryStream())
            {
                dcs.WriteObject(memStream, res);
                memStream.Seek(0, SeekOrigin.Begin);
                using (var sr = new StreamReader(memStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }


        /// <summary>
        /// Loads an assembly from an element whose text is base64 bytes. Symbols are added when a
        /// file named after its name attribute plus .pdb exists in pdbLocation; First throws when
        /// the attribute is absent.
        /// </summary>
        private static Assembly LoadAssembly(XElement asmXElement, string pdbLocation)
        {
            var pdbPath = Path.Combine(pdbLocation, asmXElement.Attributes("name").First().Value + ".pdb");
            if (File.Exists(pdbPath))
            {
                return AppDomain.CurrentDomain.Load(Convert.FromBase64String(asmXElement.Value), File.ReadAllBytes(pdbPath));
            }
            return AppDomain.CurrentDomain.Load(Convert.FromBase64String(asmXElement.Value));
        }
    }
}
