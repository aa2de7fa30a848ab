using System;
using System.Collections.Generic;

namespace DataAccessLibrary.DataAccess.Types
{
    /// <summary>
    /// SQL Server column types for .NET types.
    /// </summary>
    public class DatabaseTypes
    {
        private static readonly Dictionary<Type, DatabaseType> Types = new Dictionary<Type, DatabaseType>
        {
            { typeof(int), new DatabaseType("int") }, { typeof(long), new DatabaseType("bigint") },
            { typeof(short), new DatabaseType("smallint") }, { typeof(byte), new DatabaseType("tinyint") },
            { typeof(sbyte), new DatabaseType("smallint") }, { typeof(ushort), new DatabaseType("int") },
            { typeof(uint), new DatabaseType("bigint") }, { typeof(ulong), new DatabaseType("decimal", true) },
            { typeof(bool), new DatabaseType("bit") }, { typeof(decimal), new DatabaseType("decimal", true) },
            { typeof(float), new DatabaseType("real") }, { typeof(double), new DatabaseType("float") },
            { typeof(DateTime), new DatabaseType("datetime") }, { typeof(Guid), new DatabaseType("uniqueidentifier") },
            { typeof(string), new DatabaseType("varchar", false, true) }, { typeof(char), new DatabaseType("char", false, true) },
            { typeof(byte[]), new DatabaseType("varbinary", false, true) }, { typeof(TimeSpan), new DatabaseType("time") },
        };

        internal DatabaseTypes()
        {
        }

        public static DatabaseTypes Instance { get; } = new DatabaseTypes();

        public DatabaseType IntType
        {
            get { return Types[typeof(int)]; }
        }

        public DatabaseType StringType
        {
            get { return Types[typeof(string)]; }
        }

        public DatabaseType DecimalType
        {
            get { return Types[typeof(decimal)]; }
        }

        /// <summary>
        /// The column type of a .NET type. A type with no column type of its own (a class, a
        /// collection) gets its own table: requiresSerialize is then true and the column is the
        /// int that references it. Enums are their underlying type.
        /// </summary>
        public DatabaseType DotNetToDbType(Type type, out bool requiresSerialize)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                // The serializer stores an enum by its full name (EnumTypeToString.DoItFull).
                requiresSerialize = false;
                return StringType;
            }
            requiresSerialize = !Types.ContainsKey(type);
            return requiresSerialize ? IntType : Types[type];
        }
    }

    /// <summary>
    /// A column type; ToString gives its SQL Server name.
    /// </summary>
    public class DatabaseType
    {
        internal DatabaseType(string name, bool hasPrecision = false, bool hasLength = false)
        {
            Name = name;
            HasPrecision = hasPrecision;
            HasLength = hasLength;
        }

        public string Name { get; }

        /// <summary>
        /// decimal(p,s)
        /// </summary>
        public bool HasPrecision { get; }

        /// <summary>
        /// varchar(n)
        /// </summary>
        public bool HasLength { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
