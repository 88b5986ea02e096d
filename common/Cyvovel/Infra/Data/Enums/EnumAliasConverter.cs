using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Reflection;

namespace Cyvovel.Infra.Data.Enums
{
    /// <summary>
    /// Writes an enum value as the name declared first for it and reads any of its names (or its
    /// number). Several enums give one value more than one name (recorder and player names), and
    /// the plain string converter would write whichever of them it finds.
    /// </summary>
    public class EnumAliasConverter : StringEnumConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var enumType = value.GetType();
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (Equals(field.GetValue(null), value))
                {
                    writer.WriteValue(field.Name);
                    return;
                }
            }
            // A value without a name (e.g. a combination of flags) is written as the base converter does.
            base.WriteJson(writer, value, serializer);
        }
    }
}
