/*
 * Verification scope, Any or ExistingUser; default(VerificationTarget) is Any.
 */
namespace ObnoRa.Core.Models;

public enum VerificationTarget
{
    Any,
    ExistingUser
}
