/*
 * Factory the framework uses to obtain this environment's pieces: each call returns a new runtime
 * or a new empty configuration builder, and the deployment item builder list is always empty.
 */
using CloudStairsFramework.Domain.Configuration;
using CloudStairsFramework.Domain.Environments;
using System.Collections.Generic;

namespace NetAssemblyEnvironment
{
    public class NetAssemblyFactory : IEnvironmentFactory
    {
        public IEnumerable<INamedConfigurationBuilder> DocumentDeploymentItemConfigBuilders()
        {
            return new List<INamedConfigurationBuilder>();
        }

        public IConfigurationBuilder OnPremisesConfigBuilder()
        {
            return new NetAssemblyOnPremisesConfigBuilder();
        }

        public IEnvironmentRuntime Runtime()
        {
            return new NetAssemblyRuntime();
        }

        public IConfigurationBuilder RuntimeConfigBuilder()
        {
            return new NetAssemblyRuntimeConfigBuilder();
        }
    }
}
