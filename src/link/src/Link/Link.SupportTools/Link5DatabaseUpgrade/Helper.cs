/*
 * Static helpers for the upgrade tool. They build Firebird connection strings, pair up the values
 * that two dictionaries share by key, map CLR types to Firebird parameter types, and render values
 * as SQL literal text. No state is kept between calls.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Link5DatabaseUpgrade
{
    public static class Helper
    {


        /// <summary>
        /// Gets the formatted connection string by chosen connection type
        /// </summary>
        public static string GetConnectionString(
            string databasePath,
            FbServerType serverType = FbServerType.Default,
            string clientLibrary = "fbembed",
            string dataSource = "localhost",
            int port = 3050,
            string user = "sysdba",
            string password = "masterkey"
            )
        {


            // The charset is fixed to UTF8 for every connection. Server type and client library
            // vary per caller, so the same helper serves both the source and the target database.
            var connectionStringBuilder = new FbConnectionStringBuilder
            {
                ServerType = serverType,
                DataSource = dataSource,
                ClientLibrary = clientLibrary,
                Port = port,
                Database = databasePath,
                UserID = user,
                Password = password,
                Charset = "UTF8"
            };

            return connectionStringBuilder.ToString();
        }

        /// <summary>
        /// Returns two lists of equal length where index i in each holds the value for the same
        /// shared key. For example, {a:1, b:2} and {b:"x", c:"y"} give ([2], ["x"]). Keys found in
        /// only one dictionary are dropped.
        /// </summary>
        public static (List<TValue1> values1, List<TValue2> values2) MatchDictionaryValues<TKey,TValue1,TValue2>(Dictionary<TKey, TValue1> dict1, Dictionary<TKey, TValue2> dict2)
        {
            if(dict1 == null || dict2 == null) 
            { 
                throw new ArgumentNullException(); 
            }

            // Intersect yields keys in dict1's enumeration order, which fixes the order of both
            // result lists.
            var matchingKeys = dict1.Keys.Intersect(dict2.Keys);

            var values1 = new List<TValue1>();
            var values2 = new  List<TValue2>();

            foreach(var key in matchingKeys) 
            {
                values1.Add(dict1[key]);
                values2.Add(dict2[key]);
            }

            return (values1,values2);
        }

        /// <summary>
        /// Matches on Type.Name alone, without the namespace. A nullable type such as int? has the
        /// name "Nullable`1" and falls to the throwing default, as does any type not listed.
        /// </summary>
        public static FbDbType ConvertToFbType(Type dataType)
        {

            switch (dataType.Name)
            {
                case "Int16":
                    return FbDbType.SmallInt;
                case "Int32":
                    return FbDbType.Integer;
                case "Single":
                    return FbDbType.Float;
                case "Double":
                    return FbDbType.Double;
                case "String":
                    return FbDbType.VarChar;
                case "DateTime":
                    return FbDbType.TimeStamp;
                case "Char":
                    return FbDbType.Char;
                default:
                    throw new ArgumentException("No matching data type was found");
            }

        }

        public static string FormatFbValue(object value)
        {
            // A null reference and DBNull both become the unquoted SQL keyword NULL.
            if (value == null || value == DBNull.Value)
            {
                return "NULL";
            }

            switch (value)
            {
                case string text:
                    // Embedded single quotes are doubled so the literal stays closed, so O'Neil
                    // becomes 'O''Neil'.
                    return "'" + text.Replace("'", "''") + "'";
                case DateTime date:
                    // DateTime must be tested before IFormattable, which it also implements;
                    // otherwise it would lose the quotes and this fixed invariant layout.
                    return "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case bool flag:
                    // Booleans are written as 1 or 0 rather than true or false.
                    return flag ? "1" : "0";
                case IFormattable formattable:
                    // Invariant culture keeps a decimal point, so 1.5 stays "1.5" even where the
                    // current culture uses a comma.
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }

        }

    }
}
