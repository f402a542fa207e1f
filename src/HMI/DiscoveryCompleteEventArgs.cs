using System;
namespace HMI
{
    /// <summary>
    /// Provides delegate for Discovery Complete event parameters.
    /// </summary>
    public class DiscoveryCompleteEventArgs : EventArgs { 
        /// <summary>
        /// The state of the discovery process upon completion.
        /// </summary>
        public DiscoveryState State;

        /// <summary>
        /// State reports how discovery ended, so handlers should check it rather than assume
        /// success.
        /// </summary>
        public DiscoveryCompleteEventArgs(DiscoveryState state)
        {
            State = state;
        }
    } 
}
