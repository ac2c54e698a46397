using System;

/// <summary>
/// Contains utility methods for comparing double numbers
/// </summary>
internal class DoubleComparer
{
    /// <summary>
    /// The margin is absolute, not relative: 1 + 1e-15 is nearly one but 1 + 1e-14 is not, and for
    /// large magnitudes the test becomes effectively exact.
    /// </summary>
    private const double Epsilon = 2.220446049250313e-15;

    /// <summary>
    /// Method checks if double number is nearly 1 (it allows for small difference margin)
    /// </summary>
    /// <param name="value"></param>
    public static bool IsNearlyOne(double value)
    {
        return Math.Abs(value - 1) < Epsilon;
    }

    /// <summary>
    /// Method checks if double number is nearly 0 (it allows for small difference margin)
    /// </summary>
    /// <param name="value"></param>
    public static bool IsNearlyZero(double value)
    {
        return Math.Abs(value) < Epsilon;
    }

    /// <summary>
    /// Method checks if difference of two double numbers is nearly 0 (it allows for small difference margin)
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    public static bool AreNearlyEqual(double first, double second)
    {
        // NaN or infinite inputs always give false.
        return IsNearlyZero(first - second);
    }
}
