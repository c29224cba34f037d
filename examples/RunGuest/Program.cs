/*
 * Runs one guest assembly from the command line the way a host would, and prints what it returns.
 * The factory's builders are filled from the arguments. The shutdown token is stored in this
 * domain, and output and event handlers are attached to the runtime. Then SetSettings must receive
 * both builders' XML before Run is called. Exit code 2 means bad usage, 1 means the run failed,
 * and 0 means success.
 */
using CloudStairsFramework.Domain;
using NetAssemblyEnvironment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RunGuest
{
    /// <summary>
    /// Does the host's part and no more: creates the factory, fills its builders from the command
    /// line, stores the shutdown token, runs the guest and prints what comes back.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: RunGuest.exe <guest.dll>[,<dependency.dll>...] <EntryClass> <EntryMethod> <input document> [--raw] [--var name=value]... [--onprem name=value]...";

        public static int Main(string[] args)
        {
            // The four positional arguments are required; everything after them is optional flags.
            if (args.Length < 4)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var factory = new NetAssemblyFactory();
            var runtimeBuilder = (NetAssemblyRuntimeConfigBuilder)factory.RuntimeConfigBuilder();
            var onPremisesBuilder = (NetAssemblyOnPremisesConfigBuilder)factory.OnPremisesConfigBuilder();
            var runtime = factory.Runtime();
            var variables = new Dictionary<string, object>();

            for (var i = 4; i < args.Length; i++)
            {
                // --raw takes no value and may appear anywhere after the positional arguments.
                if (args[i] == "--raw")
                {
                    runtimeBuilder.OutputsRawXml = true;
                    continue;
                }
                // Split with a count of 2 keeps any further '=' in the value, so "a=b=c" gives
                // name "a" and value "b=c". A flag with nothing after it gives null and falls to
                // the usage error.
                var pair = i + 1 < args.Length ? args[i + 1].Split(new[] { '=' }, 2) : null;
                if (pair?.Length != 2 || (args[i] != "--var" && args[i] != "--onprem"))
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                var values = args[i] == "--var" ? variables : onPremisesBuilder.Data;
                // A repeated name overwrites the earlier value. Values are always stored as
                // strings.
                values[pair[0]] = pair[1];
                // Skips the name=value argument that has just been consumed.
                i++;
            }

            using (var shutdown = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (_, e) =>
                {
                    // Stops Ctrl+C from ending the process, so the guest can see the cancellation
                    // and finish.
                    e.Cancel = true;
                    shutdown.Cancel();
                };
                // The runtime reads the shutdown token from this domain's data under this key. If
                // the token is already cancelled before Run, the run ends with
                // TaskCanceledException.
                AppDomain.CurrentDomain.SetData("_shutdownToken", shutdown.Token);
                ((IDebugOutputProducer)runtime).OnDebugOutputProduced += Console.WriteLine;
                ((IEventProducer)runtime).OnEventProduced += e => Console.WriteLine($"event {e.EventName}: {string.Join(", ", e.EventData ?? new string[0])}");

                try
                {
                    // Each comma-separated path is added, and its assembly name is returned. The
                    // first name becomes the entry assembly, and the rest are only there to be
                    // resolved as dependencies.
                    var names = args[0].Split(',').Select(runtimeBuilder.AddAssemblyFromFile).ToList();
                    runtimeBuilder.EntryAssemblyName = names[0];
                    runtimeBuilder.EntryClassName = args[1];
                    runtimeBuilder.EntryMethodName = args[2];
                    runtime.SetSettings(runtimeBuilder.ToXml(), onPremisesBuilder.ToXml());
                    // Prints serialized XML unless --raw was given.
                    Console.WriteLine(runtime.Run(args[3], null, variables));
                    return 0;
                }
                catch (Exception ex)
                {
                    // Reports the innermost exception, which is usually the guest's or the
                    // loader's own message.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
        }
    }
}
