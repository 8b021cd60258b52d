using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// What a form's fields hold, as text, for telling whether the form was changed.
/// The form and the objects and lists it holds are walked through their public
/// properties; plain values are printed, byte arrays by length and SHA-1.
/// </summary>
public static class FormPrint
{
    /// <summary>
    /// Equal field values give equal strings, so two prints can be compared to tell whether the
    /// form changed.
    /// </summary>
    public static string Of(object form)
    {
        var text = new StringBuilder();
        Write(form, text, 0);
        return text.ToString();
    }

    /// <summary>
    /// How deep nested objects and lists are walked.
    /// </summary>
    private const int Deepest = 4;

    private static void Write(object? value, StringBuilder text, int depth)
    {
        // Null gets its own mark, so it differs from an empty string, which prints as just "|".
        if (value is null) { text.Append("∅|"); return; }
        // Nothing is written past this depth. It ends reference cycles, but changes deeper down
        // are not detected.
        if (depth > Deepest) return;

        // Plain values first: a string is also an IEnumerable
        var type = value.GetType();
        if (IsValue(type))
        {
            text.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).Append('|');
            return;
        }

        if (value is byte[] bytes)
        {
            // Byte arrays by length and hash, not by content
            text.Append(bytes.Length).Append(':').Append(Convert.ToHexString(SHA1.HashData(bytes))).Append('|');
            return;
        }

        if (value is IEnumerable enumerable)
        {
            text.Append('[');
            foreach (var item in enumerable)
                if (item is not null && (IsValue(item.GetType()) || IsForm(item.GetType())))
                    Write(item, text, depth + 1);
            text.Append(']');
            return;
        }

        if (!IsForm(type)) return;

        // Properties are sorted by ordinal name, so the print does not depend on the order
        // reflection returns them in.
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                     .OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (property.GetIndexParameters().Length != 0 || Skip(property.Name)) continue;

            var propertyType = property.PropertyType;
            if (IsValue(propertyType) || propertyType == typeof(byte[]))
            {
                // Plain properties without a public setter are left out.
                if (property.SetMethod is not { IsPublic: true }) continue;
            }
            else if (!IsForm(propertyType) && (!typeof(IEnumerable).IsAssignableFrom(propertyType) || propertyType == typeof(string)))
                continue;

            object? read;
            try { read = property.GetValue(value); }
            catch (TargetInvocationException) { continue; }
            text.Append(property.Name).Append('=');
            Write(read, text, depth + 1);
        }
    }

    private static bool IsForm(Type type) => type.IsClass && (type.Namespace?.StartsWith("VelvoRix.App", StringComparison.Ordinal) ?? false);

    private static bool IsValue(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
               type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(DateOnly) || type == typeof(TimeOnly);
    }

    /// <summary>
    /// Error and status texts, the search box and commands are left out of the print.
    /// </summary>
    private static bool Skip(string name) =>
        name is "Error" or "Status" or "Search" ||
        name.EndsWith("Command", StringComparison.Ordinal);
}
