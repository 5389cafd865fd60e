/*
 * ID photo choices: transparent or background output, four colours and three fill styles.
 */
namespace ObnoRa.Core.Models;

public enum IdPhotoOutputMode
{
    Transparent,
    Background
}

public enum IdPhotoBackground
{
    White,
    Blue,
    Red,
    LightGray
}

public enum IdPhotoRenderStyle
{
    Solid,
    VerticalGradient,
    CenterGradient
}
