/*
 * Builds TableField arrays that describe the columns of helper tables for collections and generic
 * dictionaries, and creates a foreign-key definition table through a DDL statement. Collection
 * tables name their columns by putting the first four characters of the table name in front of a
 * fixed suffix. One shared instance, reached through Instance, serves all callers because the
 * constructor is private.
 */
using System;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Types;
using DataAccessLibrary.Database;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.Utility.HelperClasses;

namespace DataAccessLibrary.Internals.Database.Utility.Serialization
{
    internal class BuildHelperInternal
    {
        private BuildHelperInternal()
        {
        }

        public static BuildHelperInternal Instance { get; } = new BuildHelperInternal();

        internal TableField[] BuildDatabaseCollectionIdsInternal(string tableName)
        {

            // Substring throws for names shorter than four characters. "OrderLines" gives the
            // column "OrdeId".
            string prefix = tableName.Substring(0, 4);

            TableField[] tableFields = new[]
                                {
                                    new TableField()
                                };

            tableFields[0].FieldName = prefix + "Id";
            tableFields[0].FieldType = DatabaseTypes.Instance.IntType;
            tableFields[0].AllowNull = false;
            return tableFields;
        }

        /// <summary>
        /// Example: table "Customers" with a string value type gives CustId, CustNum and CustValue,
        /// and CustValue gets a size of 800. requiresSerialize reflects the value type, because the
        /// second DotNetToDbType call overwrites the result of the first.
        /// </summary>
        internal void BuildDatabaseCollectionInternal(string tableName, Type valueType, out bool requiresSerialize, out TableField[] tableFields)
        {
            // Prefix of tableName is used for new columns. Only prefix is not sufficient because
            // it will not indicate the type of table.

            string prefix = tableName.Substring(0, 4);

            tableFields = new TableField[3];
            tableFields[0] = new TableField { FieldName = prefix + "Id", FieldType = DatabaseTypes.Instance.IntType };
            tableFields[1] = new TableField { FieldName = prefix + "Num", FieldType = DatabaseTypes.Instance.DotNetToDbType(typeof(int), out requiresSerialize) };
            tableFields[2] = new TableField { FieldName = prefix + "Value", FieldType = DatabaseTypes.Instance.DotNetToDbType(valueType, out requiresSerialize) };

            // Since we are using schemaless strings. We must give a maximum string size to use.
            if (tableFields[2].FieldType.ToString() == DatabaseTypes.Instance.StringType.ToString())
                tableFields[2].StringSize = 800;
            // Decimal values get a precision of 10 with 2 digits after the point.
            if (tableFields[2].FieldType.ToString() == DatabaseTypes.Instance.DecimalType.ToString())
            {
                tableFields[2].TotalDecimalSize = 10;
                tableFields[2].DecimalPartSize = 2;
            }

            // Only the value column is marked nullable here.
            tableFields[2].AllowNull = true;
        }

        /// <summary>
        /// Describes five string columns: the table and field names at 200 characters each, and the
        /// pointed type at 1000. It then runs the CREATE statement for FKD_ForeignKeysDefinitions.
        /// Any failure is rethrown wrapped in a library exception with the original as its inner
        /// exception.
        /// </summary>
        internal void BuildForeignKeysDefinitionTableInternal()
        {
            TableField[] fields = new[]
                                         {
                                             new TableField(),
                                             new TableField(),
                                             new TableField(),
                                             new TableField(),
                                             new TableField()
                                         };

            fields[0].FieldName = "FKD_PointingTable";
            fields[1].FieldName = "FKD_PointingField";
            fields[2].FieldName = "FKD_PointedTable";
            fields[3].FieldName = "FKD_PointedField";
            fields[4].FieldName = "FKD_PointedType";

            fields[0].FieldType = DatabaseTypes.Instance.StringType;
            fields[1].FieldType = DatabaseTypes.Instance.StringType;
            fields[2].FieldType = DatabaseTypes.Instance.StringType;
            fields[3].FieldType = DatabaseTypes.Instance.StringType;
            fields[4].FieldType = DatabaseTypes.Instance.StringType;

            // allow table names, field names of sufficient length
            fields[0].StringSize = 200;
            fields[1].StringSize = 200;
            fields[2].StringSize = 200;
            fields[3].StringSize = 200;
            fields[4].StringSize = 1000;

            try
            {
                // save all foreign keys on this db, 
                SetUtility.Instance.SetData(new DdlUtility().BuildCreateStatement("FKD_ForeignKeysDefinitions", fields));
            }
            catch (Exception e)
            {
                throw new ExceptionThrower().CreateException("Error in BuildForeignKeysDefinitionTable", e);
            }
        }

        /// <summary>
        /// Returns three integer columns: the dictionary id, the key id and the value id. Each
        /// takes its prefix from a separate argument, and only the value id is explicitly made
        /// nullable.
        /// </summary>
        internal TableField[] BuildGenericDictionaryInternal(string prefixDictionary, string prefixKey, string prefixValue)
        {
            return new[]
                              {
                                  new TableField { FieldName = prefixDictionary + "Id", FieldType = DatabaseTypes.Instance.IntType },
                                  new TableField { FieldName = prefixKey + "Id_KeyId", FieldType = DatabaseTypes.Instance.IntType },
                                  new TableField 
                                      {
                                          FieldName = prefixValue + "Id_ValueId", 
                                          FieldType = DatabaseTypes.Instance.IntType, 
                                          AllowNull = true
                                      }
                              };
        }
    }
}
