/*
 * Three results of comparing versions: compatible, older and incompatible, or an update required.
 */
namespace HMI {
  public enum VersionCompatibility {Compatible, IncompatibleOlderVersion, UpdatedVersionRequired};
}
