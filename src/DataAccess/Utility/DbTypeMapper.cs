/*
 * Maps .NET types to DbTypes through one table, and back by searching that table by value. Find
 * unwraps Nullable and enums first, so int?, an int-based enum and int all give Int32.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DataAccessLibrary.DataAccess.Utility
{
    /// <summary>
    /// .NET types and DbTypes, both ways. Strings are AnsiString, byte[] Binary; other types are
    /// Object (Find gives null for them).
    /// </summary>
    public class DbTypeMapper
    {
        /// <summary>
        /// Each DbType appears once, so ToNetType finds one type per mapped DbType.
        /// </summary>
        private static readonly Dictionary<Type, DbType> Map = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.AnsiString }, { typeof(byte[]), DbType.Binary }, { typeof(bool), DbType.Boolean },
            { typeof(byte), DbType.Byte }, { typeof(sbyte), DbType.SByte }, { typeof(short), DbType.Int16 },
            { typeof(int), DbType.Int32 }, { typeof(long), DbType.Int64 }, { typeof(ushort), DbType.UInt16 },
            { typeof(uint), DbType.UInt32 }, { typeof(ulong), DbType.UInt64 }, { typeof(float), DbType.Single },
            { typeof(double), DbType.Double }, { typeof(decimal), DbType.Decimal }, { typeof(DateTime), DbType.DateTime },
            { typeof(Guid), DbType.Guid }, { typeof(char), DbType.AnsiStringFixedLength }, { typeof(TimeSpan), DbType.Time },
        };

        internal DbTypeMapper()
        {
        }

        public static DbTypeMapper Instance { get; } = new DbTypeMapper();

        public DbType? Find(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                // An enum based on byte gives Byte.
                type = Enum.GetUnderlyingType(type);
            }
            return Map.TryGetValue(type, out DbType dbType) ? dbType : (DbType?)null;
        }

        public DbType ToDbType(Type type)
        {
            return Find(type) ?? DbType.Object;
        }

        public Type ToNetType(DbType dbType)
        {
            // The table's values hold only the ANSI string kinds, so String and StringFixedLength
            // are handled here.
            if (dbType == DbType.String || dbType == DbType.StringFixedLength)
            {
                return typeof(string);
            }
            // A DbType missing from the table, such as Currency, gives object.
            return Map.Where(pair => pair.Value == dbType).Select(pair => pair.Key).FirstOrDefault() ?? typeof(object);
        }
    }
}
