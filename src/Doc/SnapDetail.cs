namespace GaussianSplat.Doc;

/// <summary>User-facing detail level for snap-surface generation and budget.</summary>
public enum SnapDetail { Off = 0, Low = 1, Medium = 2, High = 3, VeryHigh = 4, Max = 5 }
