using System.Collections.Generic;

namespace HedgeSetup
{
    /// <summary>
    /// What the engine needs from whoever runs it: the wizard's window or the headless log.
    /// </summary>
    internal interface ISetupUi
    {
        void Step(string id, StepState state, string detail);
        void Say(string title, string text);
        /// <summary>True to read the accounts again, false when the person gave up.</summary>
        bool WaitForAccountsRemoved(List<string> accounts);
        /// <summary>"yes", "no" or "skip".</summary>
        string AskTestCall(CallingState before, CallingState after);
    }
}
