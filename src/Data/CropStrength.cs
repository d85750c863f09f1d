/*
 * Auto-crop strength levels, also addressed by position in option lists.
 */
namespace GaussianSplat.Data;

public enum CropStrength
{
    Low = 0,
    Medium = 1,
    High = 2
}
