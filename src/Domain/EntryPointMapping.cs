/*
 * Picks one event per entry-method parameter name. The name is tested against case-insensitive
 * regex patterns in array order; the first match raises its event, and no match raises OnDefault.
 * Subscribers are attached before MapParameters is called once per parameter, so each raised event
 * can append one argument in parameter order.
 */
using System;
using System.Text.RegularExpressions;

namespace NetAssemblyEnvironment.Domain
{
    public class EntryPointMapping
    {
        public event Action OnInputDocument;
        public event Action OnInputVariables;
        public event Action OnInputOnPremisesVariables;
        public event Action OnWriteStdOutFnc;
        public event Action OnSendEventFnc;
        public event Action OnCancellationRequestedFnc;
        public event Action OnDefault;

        public void MapParameters(string parameterName)
        {
            var matchers = new[] {
                new { pattern = "(in|input)Doc.*", fn = OnInputDocument },
                new { pattern = "(in|input)Var.*", fn = OnInputVariables },
                new { pattern = "(in|input).*Pr.*Var.*", fn = OnInputOnPremisesVariables },
                new { pattern = "write.*Out.*", fn = OnWriteStdOutFnc },
                new { pattern = ".*event.*", fn = OnSendEventFnc },
                new { pattern = ".*Canc.*Req.*", fn = OnCancellationRequestedFnc }                
            };
            foreach (var matcher in matchers)
            {
                // Patterns are unanchored, so a match anywhere in the name counts: "mainDocument"
                // contains "inDoc" and takes the first branch.
                if (new Regex(matcher.pattern, RegexOptions.IgnoreCase).Match(parameterName).Success)
                {
                    matcher.fn?.Invoke();
                    return;
                }
            }
            OnDefault?.Invoke();

        }
    }
}
