/*
 * Framework-facing runtime that executes guest code in a throwaway AppDomain. SetSettings must be
 * called before Run, since Run hands its two parsed builders to a NetAppDomainRunner created
 * inside a new domain. It also passes a RunController that stays in this domain and relays guest
 * output and events to this object's events, and cancellation checks to the shutdown token. The
 * domain is unloaded in finally, whether the run returns or throws.
 */
using CloudStairsFramework.Domain;
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Data;
using CloudStairsFramework.Domain.Environments;
using CloudStairsFramework.Domain.Runtime;
using CloudStairsBootRunner;
using NetAssemblyEnvironment.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Xml.Serialization;
using Trace = System.Diagnostics.Trace;


namespace NetAssemblyEnvironment
{
    public class NetAssemblyRuntime : MarshalByRefObject, IEnvironmentRuntime, IDebugOutputProducer, IEventProducer
    {
        public event Action<string> OnDebugOutputProduced;
        public event Action<BusinessEvent> OnEventProduced;

        public string Run(
            string inputDocument,
            IDictionary<string, IEnumerable<string>> deploymentConfigs = null,
            IDictionary<string, object> inputVariables = null,
            IDictionary<string, object> inputInitVariables = null
            )
        {
            var setup = new AppDomainSetup();
            // Sharing the application base lets the new domain probe the same directory for the
            // framework and environment assemblies.
            setup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            var isolatedDomain = AppDomain.CreateDomain("NetAssemblyRuntime", null, setup);
            try
            {
                var bootRunnerType = typeof(AppDomainRunner);
                isolatedDomain.Load(bootRunnerType.Assembly.FullName);
                var bootRunner = (AppDomainRunner) isolatedDomain.CreateInstanceAndUnwrap(bootRunnerType.Assembly.FullName, bootRunnerType.FullName);
                // With in-memory runtime content, this environment's assembly reaches the new
                // domain through the boot runner, using that content and PdbLocation; otherwise it
                // is loaded by name from the application base.
                if (AppDomainRunner.RuntimeContent != null)
                {
                    bootRunner.Load(AppDomainRunner.RuntimeContent, AppDomainRunner.PdbLocation, "NetAssemblyEnvironment");
                }
                else
                {
                    isolatedDomain.Load("NetAssemblyEnvironment");
                }
                var runType = typeof(NetAppDomainRunner);
                var runner = (NetAppDomainRunner) isolatedDomain.CreateInstanceAndUnwrap(runType.Assembly.FullName, runType.FullName);
                // The calling domain must have stored a CancellationToken under "_shutdownToken";
                // unboxing a missing value throws.
                var shutDownToken = (CancellationToken)AppDomain.CurrentDomain.GetData("_shutdownToken");

                // The template builder is only serializable, so it is copied into the new domain.
                // The on-premises builder and RunController are MarshalByRefObject and go by
                // reference. The events' current handler lists are captured when the callbacks are
                // built.
                return runner.Run(
                    _templateSettings, 
                    _onPremisesSettings, 
                    new RunController(new TaskRuntimeCallbacks(OnDebugOutputProduced, OnEventProduced), () => shutDownToken.IsCancellationRequested), 
                    inputDocument, 
                    inputVariables);

            }
            finally
            {
                // Unloading discards the assemblies loaded for the guest, so each run starts from
                // a fresh domain.
                AppDomain.Unload(isolatedDomain);
            }

        }


        private NetAssemblyRuntimeConfigBuilder _templateSettings;

        private NetAssemblyOnPremisesConfigBuilder _onPremisesSettings;

        /// <summary>
        /// Both builders are replaced on every call; a blank string leaves its builder empty rather
        /// than keeping earlier settings.
        /// </summary>
        public void SetSettings(string templateSettings, string onPremisesSettings)
        {
            _templateSettings = new NetAssemblyRuntimeConfigBuilder();
            _onPremisesSettings = new NetAssemblyOnPremisesConfigBuilder();
            
            if (!string.IsNullOrWhiteSpace(templateSettings))
            { 
                _templateSettings.FromXml(templateSettings);
            }
            if (!string.IsNullOrWhiteSpace(onPremisesSettings))
            {
                _onPremisesSettings.FromXml(onPremisesSettings);
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public class RunController: MarshalByRefObject
        {
            private readonly Func<bool> _isCancellationRequested;
            private readonly TaskRuntimeCallbacks _taskCallbacks;

            public RunController(TaskRuntimeCallbacks taskCallbacks, Func<bool> isCancellationRequested)
            {
                _taskCallbacks = taskCallbacks;
                _isCancellationRequested = isCancellationRequested;
            }

            public void WriteStdOut(string text)
            {
                _taskCallbacks.DebugOutputCallback(text);
            }

            public void SendEvent(BusinessEvent businessEvent)
            {
                _taskCallbacks.SendBusinessEvent(businessEvent);
            }

            public bool IsCancellationRequested()
            {
                // The function is evaluated on each call, so a shutdown signalled mid-run is seen
                // at the next check.
                return _isCancellationRequested();
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
