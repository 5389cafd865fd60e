/*
 * Tags each catalog tool's availability; default(CapabilityAvailability) is LocalReady, member
 * zero.
 */
namespace ObnoRa.Core.Models;

public enum CapabilityAvailability
{
    LocalReady,
    NetworkReady
}
