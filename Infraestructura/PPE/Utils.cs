using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using Dapper;
using Newtonsoft.Json;

namespace PPE.Utils
{
    /// <summary>Utils' mappers called as methods of the data reader.</summary>
    public static class UtilsExtensions
    {
        public static List<T> AutoMapperList<T>(this IDataReader reader) => Utils.AutoMapperList<T>(reader);
        public static T AutoMapper<T>(this IDataReader reader) => Utils.AutoMapper<T>(reader);
        public static T AutoMapperField<T>(this IDataReader reader, string field) => Utils.AutoMapperField<T>(reader, field);
    }

    /// <summary>Maps data readers to objects and lists to and from JSON.</summary>
    public static class Utils
    {
        /// <summary>Every row of the reader as T: an ExpandoObject for dynamic, the first column for a simple type, else a T by column names.</summary>
        public static List<T> AutoMapperList<T>(IDataReader reader)
        {
            if (typeof(T) != typeof(object) && typeof(T) != typeof(ExpandoObject))
                return reader.Parse<T>().ToList();
            var list = new List<T>();
            while (reader.Read())
            {
                IDictionary<string, object> row = new ExpandoObject();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                list.Add((T)row);
            }
            return list;
        }

        /// <summary>The first row of the reader as T, or default when there is none.</summary>
        public static T AutoMapper<T>(IDataReader reader) => AutoMapperList<T>(reader).FirstOrDefault();

        /// <summary>The named column of the first row, or default when there is no row or it is null.</summary>
        public static T AutoMapperField<T>(IDataReader reader, string field)
        {
            if (!reader.Read())
                return default;
            return ConvertTo<T>(reader[field]);
        }

        internal static T ConvertTo<T>(object value)
        {
            if (value == null || value is DBNull)
                return default;
            if (value is T same)
                return same;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static string SerializeJsonFromList<T>(List<T> list) => JsonConvert.SerializeObject(list);

        /// <summary>A dynamic T gets each object as an ExpandoObject, like the BL's models.</summary>
        public static List<T> DeserializeJsonToList<T>(string json) =>
            string.IsNullOrEmpty(json) ? new List<T>()
            : typeof(T) == typeof(object) ? JsonConvert.DeserializeObject<List<ExpandoObject>>(json).Cast<T>().ToList()
            : JsonConvert.DeserializeObject<List<T>>(json);
    }
}
