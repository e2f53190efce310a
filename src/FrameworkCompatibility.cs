using System.Reflection;
using System.Text;

// Members that net48 lacks and Polyfill does not give as Program.cs needs them.
static class FrameworkCompatibility
{
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparisonType)
    {
        var result = new StringBuilder();
        int start = 0, index;
        while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(value, start, value.Length - start).ToString();
    }

    extension(Environment)
    {
        // Polyfill's version returns the main module, which under Mono is the mono binary. The
        // entry assembly's location is the .exe on .NET Framework and under Mono alike.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
