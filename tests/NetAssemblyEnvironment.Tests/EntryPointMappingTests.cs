/*
 * Checks that MapParameters raises exactly one event for a parameter name. Six names each raise
 * their own event, and any other name raises OnDefault.
 */
using NetAssemblyEnvironment.Domain;
using System.Collections.Generic;
using Xunit;

namespace NetAssemblyEnvironment.Tests
{
    public class EntryPointMappingTests
    {
        [Theory]
        [InlineData("inputDocument", "document")]
        [InlineData("inVariables", "variables")]
        [InlineData("inputPrivateVars", "onPremises")]
        [InlineData("writeStdOut", "stdOut")]
        [InlineData("sendEvent", "event")]
        [InlineData("isCancelRequested", "cancellation")]
        [InlineData("cancellationToken", "default")]
        public void EachNameRaisesExactlyTheFirstMatchingEvent(string parameterName, string expected)
        {
            var raised = new List<string>();
            var mapping = new EntryPointMapping();
            mapping.OnInputDocument += () => raised.Add("document");
            mapping.OnInputVariables += () => raised.Add("variables");
            mapping.OnInputOnPremisesVariables += () => raised.Add("onPremises");
            mapping.OnWriteStdOutFnc += () => raised.Add("stdOut");
            mapping.OnSendEventFnc += () => raised.Add("event");
            mapping.OnCancellationRequestedFnc += () => raised.Add("cancellation");
            mapping.OnDefault += () => raised.Add("default");

            mapping.MapParameters(parameterName);

            // A single element proves that no name raises a second event in addition to its match.
            Assert.Equal(new[] { expected }, raised);
        }
    }
}
