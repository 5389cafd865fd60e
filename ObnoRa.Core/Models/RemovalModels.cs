/*
 * Removal risk levels and modes; each enum defaults to its first member.
 */
namespace ObnoRa.Core.Models;

public enum RemovalRisk
{
    Low,
    Medium,
    High
}

public enum RemovalMode
{
    Balanced,
    Directional,
    Flat
}
