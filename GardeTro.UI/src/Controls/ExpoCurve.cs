namespace GardeTro.UI.Controls;

/// <summary>
/// Exponential curve calculator for gimbal rate controls.
/// Formula: output = pow(abs(input + offset) / inputRange, power) * outputRange * sign
/// </summary>
public class ExpoCurve
{
    /// <summary>
    /// The sign comes from input plus offset, so a nonzero offset shifts where the output flips
    /// from negative to positive.
    /// </summary>
    private readonly double _offset;
    private readonly double _power;
    private readonly double _inputRange;
    private readonly double _outputRange;

    /// <summary>
    /// Creates a new exponential curve.
    /// </summary>
    /// <param name="offset">Center offset (usually 0)</param>
    /// <param name="power">Curve exponent (1.0 = linear, 2.0 = quadratic, etc.)</param>
    /// <param name="inputRange">Maximum input value (e.g., 120 for gimbal rate)</param>
    /// <param name="outputRange">Maximum output value (e.g., 100 for percentage)</param>
    public ExpoCurve(double offset, double power, double inputRange, double outputRange)
    {
        _offset = offset;
        _power = power;
        _inputRange = inputRange;
        _outputRange = outputRange;
    }

    /// <summary>
    /// Looks up output value for given input, applying the expo curve.
    /// Preserves sign of input.
    /// </summary>
    public double Lookup(double input)
    {
        double adjustedInput = input + _offset;
        double magnitude = Math.Abs(adjustedInput);

        // Clamp to input range
        if (magnitude > _inputRange)
            magnitude = _inputRange;

        // Apply power curve
        double normalized = magnitude / _inputRange;
        // Example: inputRange 120, outputRange 100, power 2: input 60 gives 0.5² × 100 = 25, input
        // -60 gives -25, and input 200 is clamped to 120 and gives 100.
        double curved = Math.Pow(normalized, _power) * _outputRange;

        // Preserve sign
        return adjustedInput < 0 ? -curved : curved;
    }
}
