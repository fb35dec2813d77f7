namespace PelsaRo.Desktop
{
    /// <summary>
    /// double.IsFinite, which .NET Framework lacks.
    /// </summary>
    internal static class DoublePolyfill
    {
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
