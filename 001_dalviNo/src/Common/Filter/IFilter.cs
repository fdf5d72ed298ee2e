using dalviNo.Models;

namespace dalviNo.Common.Filter;

/// <summary>
/// Maps each raw input value to a filtered value; implementations may keep state between calls.
/// </summary>
public interface IFilter
{
    /// <summary>
    /// Calculates the new filtered value
    /// </summary>
    /// <param name="value">unfiltered value</param>
    /// <returns>filtered value</returns>
    double Calculate(double value);
}
