// A plain stand-in for the host framework's environment types: only what the environment calls.
using CloudStairsFramework.Domain.Configuration;
using System.Collections.Generic;

namespace CloudStairsFramework.Domain.Environments
{
    /// <summary>
    /// What the host takes from a plug-in: its settings builders and its runtime.
    /// </summary>
    public interface IEnvironmentFactory
    {
        IEnumerable<INamedConfigurationBuilder> DocumentDeploymentItemConfigBuilders();

        IConfigurationBuilder OnPremisesConfigBuilder();

        IEnvironmentRuntime Runtime();

        IConfigurationBuilder RuntimeConfigBuilder();
    }

    /// <summary>
    /// Runs a document with the settings that the host stored as XML.
    /// </summary>
    public interface IEnvironmentRuntime
    {
        string Run(
            string inputDocument,
            IDictionary<string, IEnumerable<string>> deploymentConfigs = null,
            IDictionary<string, object> inputVariables = null,
            IDictionary<string, object> inputInitVariables = null
            );

        void SetSettings(string templateSettings, string onPremisesSettings);
    }
}
