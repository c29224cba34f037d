/*
 * Runs guests the way the host does, through a fresh factory runtime for each test. The
 * constructor collects output lines and events into lists and stores the shutdown token in this
 * domain. The Run helper adds the assembly, sets the entry, and passes both builders' XML to
 * SetSettings before every Run call. The guests below receive arguments by parameter name, and
 * what each one returns or writes shows what the runtime passed to it.
 */
using CloudStairsFramework.Domain;
using CloudStairsFramework.Domain.Environments;
using CloudStairsFramework.Domain.Runtime;
using NetAssemblyEnvironment.Samples;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetAssemblyEnvironment.Tests
{
    public class TalkingGuest
    {
        /// <summary>
        /// The last parameter's name matches no mapping, so it receives null; the returned "True"
        /// confirms this.
        /// </summary>
        public string Run(string inputDocument, IDictionary<string, object> inVariables, IDictionary<string, object> inputPrivateVars, Action<string> writeStdOut, Action<string, string[]> sendEvent, object unmatched)
        {
            var seen = $"{inputDocument}|{inVariables["x"]}|{inputPrivateVars["key"]}|{unmatched == null}";
            // The host's on-premises Data still reads "original" afterwards, so the guest changes
            // only its own copy.
            inputPrivateVars["key"] = "changed";
            ((DomainProbe)inVariables["probe"]).Domain = AppDomain.CurrentDomain;
            // The guest writes its domain's name, and the test expects "NetAssemblyRuntime", which
            // is not the test's own domain.
            writeStdOut(AppDomain.CurrentDomain.FriendlyName);
            sendEvent("done", new[] { "a", "b" });
            return seen;
        }
    }

    /// <summary>
    /// Being MarshalByRefObject, the guest's assignment reaches the host's object. After the run,
    /// reading the stored domain throws AppDomainUnloadedException, which shows the guest's domain
    /// was unloaded.
    /// </summary>
    public class DomainProbe : MarshalByRefObject
    {
        public AppDomain Domain { get; set; }
    }

    /// <summary>
    /// Returns true only if cancellation was not requested at the start but is requested after the
    /// "shut down" line was written.
    /// </summary>
    public class ShutdownGuest
    {
        public bool Run(Action<string> writeStdOut, Func<bool> isCancelRequested)
        {
            var before = isCancelRequested();
            writeStdOut("shut down");
            return !before && isCancelRequested();
        }
    }

    public class DependentGuest
    {
        public bool Run(string inputDocument)
        {
            // A culture that the loaded assembly lacks passes the runtime's own lookup by, so the
            // resolve handler answers it.
            return Assembly.Load(inputDocument) == Assembly.Load(inputDocument + ", Culture=fr");
        }
    }

    /// <summary>
    /// Runs guests as the host does: through the factory's runtime, with the shutdown token stored
    /// in this domain.
    /// </summary>
    public class RuntimeTests
    {
        /// <summary>
        /// Stored in domain data at construction. Cancelling it before Run makes the run throw
        /// TaskCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private readonly NetAssemblyRuntimeConfigBuilder _settings;
        private readonly NetAssemblyOnPremisesConfigBuilder _onPremises;
        private readonly IEnvironmentRuntime _runtime;
        private readonly List<string> _output = new List<string>();
        private readonly List<BusinessEvent> _events = new List<BusinessEvent>();
        private readonly DomainProbe _probe = new DomainProbe();
        /// <summary>
        /// The probe travels as an ordinary input variable, beside the string "x".
        /// </summary>
        private readonly Dictionary<string, object> _variables;

        public RuntimeTests()
        {
            var factory = new NetAssemblyFactory();
            _settings = (NetAssemblyRuntimeConfigBuilder)factory.RuntimeConfigBuilder();
            _onPremises = (NetAssemblyOnPremisesConfigBuilder)factory.OnPremisesConfigBuilder();
            _runtime = factory.Runtime();
            ((IDebugOutputProducer)_runtime).OnDebugOutputProduced += _output.Add;
            ((IEventProducer)_runtime).OnEventProduced += _events.Add;
            AppDomain.CurrentDomain.SetData("_shutdownToken", _shutdown.Token);
            _variables = new Dictionary<string, object> { ["x"] = "1", ["probe"] = _probe };
        }

        private string Run(string className, string methodName, string inputDocument = "the document", string assemblyPath = null)
        {
            // Defaults to this tests assembly. Calling again with the same file keeps a single
            // stored copy.
            _settings.EntryAssemblyName = _settings.AddAssemblyFromFile(assemblyPath ?? typeof(RuntimeTests).Assembly.Location);
            _settings.EntryClassName = className;
            _settings.EntryMethodName = methodName;
            _runtime.SetSettings(_settings.ToXml(), _onPremises.ToXml());
            return _runtime.Run(inputDocument, null, _variables);
        }

        [Fact]
        public void SampleGuestReturns42AsSerializedXml()
        {
            var result = Run(typeof(SampleGuestFullFeatured).FullName, "Run", assemblyPath: typeof(SampleGuestFullFeatured).Assembly.Location);

            Assert.StartsWith("<int z:Type=\"System.Int32\"", result);
            Assert.EndsWith(">42</int>", result);
            // "Run started" is the runtime's own line, written before any guest output.
            Assert.Equal(new[] { "Run started" }, _output);
        }

        [Fact]
        public void GuestGetsItsNamedArgumentsAndTalksBack()
        {
            _onPremises.Data["key"] = "original";
            _settings.OutputsRawXml = true;

            Assert.Equal("the document|1|original|True", Run(typeof(TalkingGuest).FullName, "Run"));
            Assert.Equal(new[] { "Run started", "NetAssemblyRuntime" }, _output);
            Assert.Equal("done", _events[0].EventName);
            Assert.Equal(new[] { "a", "b" }, _events[0].EventData);
            Assert.Equal("original", _onPremises.Data["key"]);
            Assert.Throws<AppDomainUnloadedException>(() => _probe.Domain.FriendlyName);
        }

        [Fact]
        public void MissingClassOrMethodAndEarlyShutdownEndTheRun()
        {
            // Both messages are matched exactly, including the trailing space.
            Assert.Equal("entry 'Missing' class is not found ", Assert.Throws<ApplicationException>(() => Run("Missing", "Run")).Message);
            Assert.Equal("method 'Missing' class is not found ", Assert.Throws<ApplicationException>(() => Run(typeof(TalkingGuest).FullName, "Missing")).Message);
            _shutdown.Cancel();
            Assert.Throws<TaskCanceledException>(() => Run(typeof(TalkingGuest).FullName, "Run"));
        }

        [Fact]
        public void GuestSeesShutdownDuringTheRun()
        {
            ((IDebugOutputProducer)_runtime).OnDebugOutputProduced += line =>
            {
                if (line == "shut down")
                {
                    // Cancels from the output handler, between the guest's two checks, so the
                    // guest sees the change mid-run.
                    _shutdown.Cancel();
                }
            };

            Assert.EndsWith(">true</boolean>", Run(typeof(ShutdownGuest).FullName, "Run"));
        }

        [Fact]
        public void GuestDependenciesResolveFromLoadedThenStoredThenNearbyAssemblies()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Stored in the settings but not the entry assembly, so the guest can only find it
            // among the stored assemblies.
            _settings.AddAssemblyFromFile(EmitAssembly(directory, "StoredDependency"));
            Assert.EndsWith(">true</boolean>", Run(typeof(DependentGuest).FullName, "Run", "StoredDependency"));

            // Written to disk only and never added to the settings. Making its directory current
            // lets the run find it there.
            EmitAssembly(directory, "NearbyDependency");
            var currentDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = directory;
            try
            {
                Assert.EndsWith(">true</boolean>", Run(typeof(DependentGuest).FullName, "Run", "NearbyDependency"));
            }
            finally
            {
                // Restored and cleaned up in finally, so later tests keep the original working
                // directory.
                Environment.CurrentDirectory = currentDirectory;
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Writes an empty assembly with a single module to the given directory and returns its
        /// path.
        /// </summary>
        private static string EmitAssembly(string directory, string name)
        {
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, directory);
            builder.DefineDynamicModule(name, name + ".dll");
            builder.Save(name + ".dll");
            return Path.Combine(directory, name + ".dll");
        }
    }
}
