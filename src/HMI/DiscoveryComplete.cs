/*
 * Declares the outcomes of a discovery run and the handler signature for its completion.
 */
namespace HMI {
  public enum DiscoveryState {NETWORK_UNAVAILABLE, NETWORK_FAILURE, DISCOVERY_COMPLETE};
  public delegate void DiscoveryCompleteHandler (object sender, DiscoveryCompleteEventArgs e);
}
