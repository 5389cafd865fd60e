/*
 * Four clarity modes; default(ClarityMode) is General, member zero, when none is set.
 */
namespace ObnoRa.Core.Models;

public enum ClarityMode
{
    General,
    OldPhoto,
    ScannedPrint,
    PortraitDetail
}
