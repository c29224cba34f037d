/*
 * Sample guest class: Run takes parameters named for the runner's mapping, ignores them and
 * returns 42.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NetAssemblyEnvironment.Samples
{
    public class SampleGuestFullFeatured
    {
        public dynamic Run(string inputDocument, IDictionary<string, object> inputVariables, Action<string> writeStdOut, CancellationToken cancellationToken)
        {
            return 42;
        }
    }
}
