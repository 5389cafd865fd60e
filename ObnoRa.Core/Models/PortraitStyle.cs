/*
 * Ten portrait styles; default(PortraitStyle) is Natural, member zero.
 */
namespace ObnoRa.Core.Models;

public enum PortraitStyle
{
    Natural,
    Clean,
    Vivid,
    Calm,
    Warm,
    Cool,
    Film,
    Monochrome,
    Cinematic,
    SoftGlow
}
