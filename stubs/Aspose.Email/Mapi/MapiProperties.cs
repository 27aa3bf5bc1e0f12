// Stand-in for Aspose.Email (paid, not used here): only the members this program calls.
namespace Aspose.Email.Mapi
{
    /// <summary>MAPI property tags (id in the high word, type in the low word).</summary>
    public static class MapiPropertyTag
    {
        public const long PR_IMPORTANCE = 0x00170003;
        public const long PR_TRANSPORT_MESSAGE_HEADERS = 0x007D001F;
        public const long PR_ATTACH_NUM = 0x0E210003;
        internal const long PR_ATTACH_CONTENT_ID = 0x3712001F;
        internal const long PR_INTERNET_MESSAGE_ID = 0x1035001F;
    }

    /// <summary>Names a property the way <see cref="KnownPropertyList"/> does.</summary>
    public sealed class PropertyDescriptor
    {
        internal PropertyDescriptor(long tag) => Tag = tag;
        internal long Tag { get; }
    }

    public static class KnownPropertyList
    {
        public static readonly PropertyDescriptor AttachContentId = new(MapiPropertyTag.PR_ATTACH_CONTENT_ID);
    }

    public sealed class MapiProperty
    {
        internal MapiProperty(long tag, object value)
        {
            Tag = tag;
            Value = value;
        }

        internal long Tag { get; }
        internal object Value { get; }

        public int GetInt32() => Convert.ToInt32(Value, System.Globalization.CultureInfo.InvariantCulture);
        public string GetString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        public override string ToString() => GetString();
    }

    /// <summary>The properties of an item by tag; a missing tag reads as null.</summary>
    public sealed class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
        public new MapiProperty? this[long tag]
        {
            get => TryGetValue(tag, out var p) ? p : null;
        }

        public MapiProperty? this[PropertyDescriptor descriptor] => this[descriptor.Tag];

        internal void Set(long tag, object? value)
        {
            if (value == null) Remove(tag);
            else base[tag] = new MapiProperty(tag, value);
        }
    }

    /// <summary>Anything that carries MAPI properties: messages, items, attachments.</summary>
    public abstract class MapiPropertyContainer
    {
        public MapiPropertyCollection Properties { get; } = new();

        public string? GetPropertyString(long tag) => Properties[tag]?.GetString();

        public int? GetPropertyInt32(long tag)
        {
            var p = Properties[tag];
            if (p == null) return null;
            try { return p.GetInt32(); } catch (FormatException) { return null; }
        }
    }
}
