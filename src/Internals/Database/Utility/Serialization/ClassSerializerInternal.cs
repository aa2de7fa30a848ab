/*
 * Turns .NET types into SQL table definitions and runs them, so object graphs can be stored in a
 * relational database. BuildCreateTable reflects a type's fields into columns, recursing into
 * complex non-enumerable field types so their DDL comes first. Collections and dictionaries get an
 * owner table from ReturnOtherRet, plus item, key or value tables linked by ALTER TABLE foreign
 * keys; the text builds up in the strOtherRet string passed by reference.
 * ObjectSerializer.Instance holds the shared state: SerializedTypes marks tables already emitted,
 * and ForeignKeyConstraints queues foreign keys that SerializeToDatabaseInternal runs after
 * DoSerialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Diagnostics;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Types;
using DataAccessLibrary.Database;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Extenders.Base;
using DataAccessLibrary.Utility.HelperClasses;
using DataAccessLibrary.Utility.Reflection;
using DataAccessLibrary.Utility.Database.Serialization;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Base;
using static System.FormattableString;
using static DataAccessLibrary.Extenders.Base.StringHelper;
using static DataAccessLibrary.Extenders.Base.SerializationUtility;


namespace DataAccessLibrary.Internals.Database.Utility.Serialization
{
	/// <summary>
	/// Holds no state of its own; every method reads and writes the shared sets on
	/// ObjectSerializer.Instance and the caller's generatedTables list.
	/// </summary>
	internal class ClassSerializerInternal
	{

         /// <summary>
         /// The private constructor leaves Instance as the only object of this class.
         /// </summary>
         private ClassSerializerInternal() {}

         public static ClassSerializerInternal Instance { get; } = new ClassSerializerInternal();




         /// <summary>
         /// Builds the owner table of a collection. Constraints are made only the first time
         /// tableName is seen in SerializedTypes. ReturnOtherRet then puts the owner's CREATE TABLE
         /// and primary key ahead of strOtherRet, and CollectionTable adds the item table.
         /// parentTable must have at least four characters, because its first four become the
         /// parent key column.
         /// </summary>
         internal string BuildCollectionTable(string tableName, ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType, string parentTable)
         {
             var prefix = $"{originalType.ExtractInversName(objectName).PrefixFromName()}_";

             var type = originalType.GetItemType();

             var itemPrefix = $"{type.ExtractInversName("Item").PrefixFromName()}_";
    



             // isBase is returned by BuildDatabaseCollection but not read here; the fields drive
             // both the constraints and the owner table.
             var tableFields = BuildHelper.Instance.BuildDatabaseCollection(tableName, objectName, type, out var isBase);


             if (!ObjectSerializer.Instance.SerializedTypes.Contains(tableName))
             {
				 // The parent key column is the first four letters of parentTable plus "Id", for
				 // example "OrderLines" gives "OrdeId".
				 ObjectSerializer.Instance.MakeConstraints(tableName, parentTable, parentTable.Substring(0, 4) + "Id", originalType.FullName, null, tableFields, false, 0, 1);
			 }
             


             strOtherRet = ReturnOtherRet(strOtherRet, originalType, objectName, prefix, tableFields, out var generatedTableName);

             // generatedTableName, first set by ReturnOtherRet, is overwritten by
             // CollectionTable's out value.
             return  ClassSerializer.Instance.CollectionTable(ref typeToSerialize, objectName, generatedTables, ref strOtherRet, originalType, prefix, itemPrefix, tableFields, out generatedTableName);
         }

         /// <summary>
         /// Delegates to the full overload with tableName passed as null.
         /// </summary>
         internal string BuildCreateTable(Type typeToSerialize, string objectName, bool skipCheck, List<string> generatedTables, bool useRecurtion, string prefixToExclude)
         {
             return BuildCreateTable(typeToSerialize, objectName, skipCheck, generatedTables, useRecurtion, prefixToExclude, null);
         }


         /// <summary>
         /// Returns the DDL for one type's table, with child-table DDL before it and foreign keys
         /// after it. An objectName starting with prefixToExclude loses that prefix, for example
         /// "Main." and "Main.Order" give "Order". An objectName shorter than the prefix is left as
         /// it is.
         /// </summary>
         internal string BuildCreateTable(Type typeToSerialize, string objectName, bool skipCheck, List<string> generatedTables, bool useRecurtion, string prefixToExclude, string tableName)
         {
             if (prefixToExclude != null)
             {
                 if (prefixToExclude.Length <= objectName.Length)
                 {
                     if (objectName.Substring(0, prefixToExclude.Length) == prefixToExclude)
                     {
                         objectName = objectName.Substring(prefixToExclude.Length);
                     }
                 }
             }


             // tableName must not be null and must be at least four characters long; its first
             // four characters become the prefix of every column and of the Id key.
             var columnPrefix = tableName.Substring(0, 4);

             // A table already in SerializedTypes yields an empty string, so a type reached twice
             // or through a cycle is emitted once.
             if (ObjectSerializer.Instance.SerializedTypes.Contains(tableName))
             {
                 return "";
             }

             var strRet = "";
             var strFk = "";

             // The table is marked before fields are walked, so a recursive call that comes back
             // to this table stops at the check above.
             ObjectSerializer.Instance.SerializedTypes.Add(tableName);

             if (typeToSerialize == null)
             {
                 return strRet;
             }


             var fields = ReflectionHelper.Instance.GetAllFields(typeToSerialize, true, true, true, true);


             // Slot 0 holds the Id key, so field i is stored at index i + 1.
             var tableFields = new TableField[fields.Length + 1];

             tableFields[0] = new TableField
             {
                 FieldName = $"{columnPrefix}Id",
                 FieldType = DatabaseTypes.Instance.IntType

             };


             for (var i = 0; i < fields.Length; i++)
             {

                 // Type names are made safe for column names: an int[] field gives "Int32Array",
                 // and a List`1 field gives "List1".
                 var strType = fields[i].FieldType.Name.Replace("'", "_").Replace("[]", "Array").Replace("`", "");


                 tableFields[i + 1] = new TableField { AllowNull = true };

                 // For names starting with "m_", everything up to the first underscore is dropped.
                 // With prefix "Orde", an Int32 field "m_count" becomes "OrdecountInt32", while
                 // "Count" becomes "OrdeCountInt32".
                 if (fields[i].Name.StartsWith("m_"))
                 {
                     var pos = 0;
                     for (var j = 0; j < fields[i].Name.Length; j++)
                     {
                         if (fields[i].Name[j] == '_')
                         {
                             pos = j;
                             break;
                         }
                     }
                     tableFields[i + 1].FieldName =
                         columnPrefix + fields[i].Name.Substring(pos + 1) + strType;
                 }
                 else
                 {
                     tableFields[i + 1].FieldName =
                         columnPrefix + fields[i].Name + strType;
                 }

                 bool isBase;
                 // When DotNetToDbType sets isBase, the field is stored as an int reference to
                 // another row, not as its own value.
                 tableFields[i + 1].FieldType = DatabaseTypes.Instance.DotNetToDbType(fields[i].FieldType, out isBase);


                 if (isBase)
                 {
                     var objType = fields[i].FieldType;
                     // Lists and dictionaries get their tables when they are serialized; their
                     // private fields are no part of the schema.
                     if (useRecurtion && objType.GetInterface("System.Collections.IEnumerable") == null)
                     {
						 // The child table is named from objectName and the field's type, and it
						 // is built recursively with the same prefixToExclude.
						 var realTableName = ObjectSerializer.Instance.GenerateTableName(objectName, objType, null); 
						 strRet = strRet + BuildCreateTable(objType, objectName, false, generatedTables, true, prefixToExclude, realTableName) + "\n";
                     
						 var childPrefix = strType.PrefixFromName() + "_";
						 // The column is renamed to the child prefix, then "Id_", then the old
						 // name without columnPrefix, so it reads as a reference to the child's
						 // key.
						 tableFields[i + 1].FieldName = childPrefix + "Id_" + tableFields[i + 1].FieldName.Substring(columnPrefix.Length);
   
						// No foreign key is emitted from GenericCollection rows to their item
						// tables. The column refers to the child table's key, once this table exists.
						if (typeToSerialize != typeof(GenericCollection))
						{
							// The foreign key text is collected in strFk and only appended after
							// this table's CREATE TABLE and primary key.
							strFk += "\n" + new DdlUtility().BuildForeignKey(tableName, tableFields[i + 1].FieldName, realTableName, childPrefix + "Id") + new DdlUtility().StatementSeparator;
						}

                     }

                     // Every isBase field becomes an int column, whether or not a child table was
                     // built. Enumerable fields and calls with useRecurtion false therefore get a
                     // plain int column with no foreign key.
                     tableFields[i + 1].FieldType = DatabaseTypes.Instance.IntType;

                 }

                 // Types are compared by their string form. String columns get a fixed size of 80,
                 // and decimal columns get precision 10 with scale 2.
                 if (tableFields[i + 1].FieldType.ToString() == DatabaseTypes.Instance.StringType.ToString())
                 {
                     tableFields[i + 1].StringSize = 80;
                 }
                 else if (tableFields[i + 1].FieldType.ToString() == DatabaseTypes.Instance.DecimalType.ToString())
                 {
                     tableFields[i + 1].TotalDecimalSize = 10;
                     tableFields[i + 1].DecimalPartSize = 2;
                 }
                tableFields[i + 1].AllowNull = true;

                 generatedTables.Add(tableName);

             }


             // The primary key is emitted after the CREATE TABLE, child DDL comes before both and
             // the foreign keys to the children after them, so every table a statement refers to exists.
             return strRet + new DdlUtility().BuildCreateStatement(tableName, tableFields) + new DdlUtility().StatementSeparator + "\n\n"
                 + new DdlUtility().BuildPrimaryKey(tableName, $"{columnPrefix}Id") + new DdlUtility().StatementSeparator + strFk;
         }


         /// <summary>
         /// Builds a dictionary's owner table and then its key and value tables. Prefixes come from
         /// the owner, key and value types; BuildGenericDictionary lays out the columns,
         /// ReturnOtherRet prepends the owner DDL, and DictionaryTable appends the rest.
         /// </summary>
         internal string BuildDictionaryTable(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType)
         {
             var prefix = $"{originalType.ExtractInversName(objectName).PrefixFromName()}_";

             var keyPrefix = $"{originalType.GetKeyType().ExtractInversName("Key").PrefixFromName()}_";
             var valuePrefix = $"{originalType.GetValueType().ExtractInversName("Value").PrefixFromName()}_";

             var tableFields = BuildHelper.Instance.BuildGenericDictionary(prefix, keyPrefix, valuePrefix);

             strOtherRet = ReturnOtherRet(strOtherRet, originalType, objectName, prefix, tableFields, out var generatedTableName);

             return DictionaryTable(ref typeToSerialize, objectName, generatedTables, ref strOtherRet, originalType, prefix, keyPrefix, valuePrefix, tableFields);
         }

         /// <summary>
         /// Reports whether a type is stored as a plain value. Each listed type matches exactly or
         /// through a subclass, so every enum type matches through Enum and every array type
         /// matches through Array; typeof(Array) itself does not match.
         /// </summary>
         internal bool CheckIfBaseType(Type typeToSerialize)
         {
             return typeToSerialize == typeof(byte) || typeToSerialize.IsSubclassOf(typeof(byte)) ||
                    typeToSerialize == typeof(short) || typeToSerialize.IsSubclassOf(typeof(short)) ||
                    typeToSerialize == typeof(int) || typeToSerialize.IsSubclassOf(typeof(int)) ||
                    typeToSerialize == typeof(long) || typeToSerialize.IsSubclassOf(typeof(long)) ||
                    typeToSerialize == typeof(Color) || typeToSerialize.IsSubclassOf(typeof(Color)) ||
                    typeToSerialize == typeof(Type) || typeToSerialize.IsSubclassOf(typeof(Type)) ||
                    typeToSerialize == typeof(Enum) || typeToSerialize.IsSubclassOf(typeof(Enum)) ||
                    typeToSerialize == typeof(bool) || typeToSerialize.IsSubclassOf(typeof(bool)) ||
                    typeToSerialize == typeof(float) || typeToSerialize.IsSubclassOf(typeof(float)) ||
                    typeToSerialize == typeof(double) || typeToSerialize.IsSubclassOf(typeof(double)) ||
                    typeToSerialize == typeof(decimal) || typeToSerialize.IsSubclassOf(typeof(decimal)) ||
                    typeToSerialize == typeof(string) || typeToSerialize.IsSubclassOf(typeof(string)) ||

                
                    typeToSerialize.IsSubclassOf(typeof(Array));
         }


         /// <summary>
         /// Marks the collection owner as serialized and records its table, then builds the item
         /// table under the name "Item". For any element type other than object, it also adds the
         /// item-reference foreign key.
         /// </summary>
         internal void CollectionTableInternal(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType, string ownerPrefix, string itemPrefix, TableField[] tableFields, out string itemTableName)
         {
             ObjectSerializer.Instance.SerializedTypes.Add(originalType.ExtractFullName(objectName));
             generatedTables.Add($"{ownerPrefix}{originalType.ExtractName(objectName)}");


             itemTableName = ObjectSerializer.Instance.GenerateTableName("Item", typeToSerialize, null); 

             strOtherRet = strOtherRet + BuildCreateTable(typeToSerialize, "Item", false, generatedTables, true, null, itemTableName);
       
             // An object element type gets no typed item table to refer to, so no foreign key is
             // added.
             if (typeToSerialize.ExtractName(objectName) != "System.Object")
             {
				 CreateForeignKeyForCollection(ref typeToSerialize, objectName, generatedTables, ref strOtherRet, originalType, ownerPrefix, itemPrefix, tableFields);
			 }
        }
        /// <summary>
        /// Builds the item table named itemPrefix plus the element's name, and adds a foreign key
        /// from the owner's column 1 to that table's itemPrefix Id. The constraint is named FK_
        /// plus the column plus the owner name. Through ref it resets the caller's typeToSerialize
        /// to originalType, and it always returns null.
        /// </summary>
        internal string CreateForeignKeyForCollection(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet,  Type originalType, string ownerPrefix, string itemPrefix, TableField[] tableFields  )
        {
            // The item table is the one the foreign key below refers to.
            strOtherRet = strOtherRet + BuildCreateTable(typeToSerialize, objectName, false, generatedTables, true, null, $"{itemPrefix}{typeToSerialize.ExtractName(objectName)}");

            ObjectSerializer.Instance.SerializedTypes.Add(originalType.ExtractFullName(objectName));

            // Column 1 of tableFields is taken as the item reference, so tableFields needs at least two entries.
            strOtherRet += $"ALTER TABLE {ownerPrefix}{originalType.ExtractName(objectName)} ADD CONSTRAINT"
                                    + $" FK_{tableFields[1].FieldName.Replace("'", "_")}{originalType.ExtractName(objectName)} FOREIGN KEY"
                                    + $" ({tableFields[1].FieldName.Replace("'", "_")}) REFERENCES " +
                                    $"{itemPrefix}{typeToSerialize.ExtractName(objectName)}" +
                                    $"({itemPrefix}Id){new DdlUtility().StatementSeparator}" +
                                    "\n\n";

            generatedTables.Add($"{itemPrefix}{originalType.ExtractName(objectName)}");

            typeToSerialize = originalType;

            return null;
        }

        /// <summary>
        /// Builds a table for the type of the dictionary's Keys property under the name "Keys".
        /// Column 1 of the owner table gets a foreign key to that table's Id, whose name is the
        /// first four letters of the table name plus "Id". Returns the key table's name.
        /// </summary>
        internal string CreateForeignKeyKeys(string objectName, List<string> generatedTables, ref string strOtherRet,
            Type originalType, string ownerPrefix, string keyPrefix, TableField[] tableFields,
            PropertyInfo keys        )
        {
            var keyType = keys.PropertyType;
            var tableNameKey = ObjectSerializer.Instance.GenerateTableName("Keys", keyType, null);

            strOtherRet = strOtherRet + BuildCreateTable(keyType, "Keys", false, generatedTables, true, null, tableNameKey);

            if (tableNameKey != null)
            {
                if (keys.PropertyType.FullName != null)
                    ObjectSerializer.Instance.SerializedTypes.Add(keys.PropertyType.FullName.Replace("'", "_"));
                // The dictionary table's key column refers to the key table's id.
                strOtherRet += $"ALTER TABLE {ownerPrefix}{originalType.ExtractName(objectName)} ADD CONSTRAINT"
                                + $" FK_{tableFields[1].FieldName.Replace("'", "_")}{originalType.ExtractName(objectName)} FOREIGN KEY"
                                + $" ({tableFields[1].FieldName.Replace("'", "_")})"
                                + $" REFERENCES {tableNameKey}"
                                + $"({tableNameKey.Substring(0, 4)}Id){new DdlUtility().StatementSeparator}" + "\n\n";

                generatedTables.Add($"{keyPrefix}{keys.PropertyType.Name.Replace("'", "_")}");
            }

            return tableNameKey;
        }
        /// <summary>
        /// Does for the Values property what CreateForeignKeyKeys does for Keys, but uses owner
        /// column 2, so tableFields needs at least three entries. The value table name is returned.
        /// </summary>
        internal string CreateForeignKeyValues(string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType,   
            string ownerPrefix, string keyPrefix, string valuePrefix, TableField[] tableFields,    
            PropertyInfo values  
            )
        {
            var valueType = values.PropertyType;
            var tableNameValue = ObjectSerializer.Instance.GenerateTableName("Values", valueType, null); 

            strOtherRet = strOtherRet + BuildCreateTable(valueType, "Values", false, generatedTables, true, null, tableNameValue);

            if (tableNameValue != null)
            {
                if (values.PropertyType.FullName != null)
                    ObjectSerializer.Instance.SerializedTypes.Add(values.PropertyType.FullName.Replace("'", "_"));
                // The dictionary table's value column, column 2, refers to the value table's id.
                strOtherRet += $"ALTER TABLE {ownerPrefix}{originalType.ExtractName(objectName)} ADD CONSTRAINT"
                                + $" FK_{tableFields[2].FieldName.Replace("'", "_")}{originalType.ExtractName(objectName)} FOREIGN KEY"
                                + $" ({tableFields[2].FieldName.Replace("'", "_")})"
                                + $" REFERENCES {tableNameValue}"
                                + $"({tableNameValue.Substring(0, 4)}Id){new DdlUtility().StatementSeparator}{"\n\n"}";

                generatedTables.Add($"{keyPrefix}{values.PropertyType.Name.Replace("'", "_")}");
            }

            return tableNameValue;
        }

        /// <summary>
        /// Finds the Keys and Values properties by reflection, marks and records the owner table,
        /// and adds key and value tables only when their property types have a full name other than
        /// System.Object. Returns strOtherRet, which the caller also receives through ref.
        /// </summary>
        internal string DictionaryTable(ref Type typeToSerialize, string objectName, List<string> generatedTables, ref string strOtherRet, Type originalType, string ownerPrefix, string keyPrefix, string valuePrefix, TableField[] tableFields)
         {

               var keys = ReflectionHelper.Instance.GetProperty(originalType, typeof(object), "Keys", null);
               var values = ReflectionHelper.Instance.GetProperty(originalType, typeof(object), "Values", null);


             ObjectSerializer.Instance.SerializedTypes.Add(originalType.ExtractFullName(objectName));
             generatedTables.Add($"{ownerPrefix}{originalType.ExtractName(objectName)}");
            
             if (keys.PropertyType.FullName != null && keys.PropertyType.FullName.Replace("'", "_") != "System.Object")
                 CreateForeignKeyKeys(objectName, generatedTables, ref strOtherRet, originalType, ownerPrefix, keyPrefix, tableFields, keys);
             if (values.PropertyType.FullName != null && values.PropertyType.FullName.Replace("'", "_") != "System.Object")
                 CreateForeignKeyValues(objectName, generatedTables, ref strOtherRet, originalType, ownerPrefix, keyPrefix, valuePrefix, tableFields, values);
            
             return strOtherRet;
         }

         internal void DoCreateSerializationTablesInternal(Type type, string objectName, string prefixToExclude, string tableName)
         {
             // Simple types are skipped by comparing their type names as strings, so no tables are
             // built for them.
             if (type.ToString() != typeof(String).ToString() &&
                 type.ToString() != typeof(Int16).ToString() && type.ToString() != typeof(Int32).ToString()
                 && type.ToString() != typeof(Int64).ToString() && type.ToString() != typeof(Byte).ToString() &&
                 type.ToString() != typeof(Enum).ToString() && type.ToString() != typeof(Decimal).ToString()
                 && type.ToString() != nameof(Color) && type.ToString() != typeof(Enum).ToString() &&
                 type.ToString() != typeof(Char).ToString())
             {
                 try
                 {
                     var generatedTables = new List<string>();
                     // useRecurtion is passed as false here.
                     var s = ClassSerializer.Instance.BuildCreateTable(type, objectName, generatedTables, false,
                         prefixToExclude, tableName);


                     // The DDL is cut at each ';'. A chunk that matches no keyword, such as the
                     // whitespace after the last ';', is ignored.
                     var sqls = s.Split(';');
                     foreach (var sql in sqls)
                     {
                         // Checks run in order, so a chunk containing CREATE TABLE is run as a
                         // create even if it also mentions a key.
                         if (sql.Contains("CREATE TABLE"))
                             new ExecuteUtility().ExecuteCreateTable(generatedTables, sql);
                         else if (sql.Contains("PRIMARY KEY"))
                             new ExecuteUtility().ExecuteCreatePrimaryKey(generatedTables, sql);
                         else if (sql.Contains("FOREIGN KEY"))
                         {
                             // Foreign keys are queued by exact text, so the same statement text
                             // is stored only once.
                             if (!ObjectSerializer.Instance.ForeignKeyConstraints.Contains(sql))
                                 ObjectSerializer.Instance.ForeignKeyConstraints.Add(sql);
                             // Can't create FK constraints until all tables are created
                         }
                     }
                 }
                 catch (Exception e)
                 {
                     // Any failure is rethrown wrapped, with the original exception kept as the
                     // inner one.
                     throw new ExceptionThrower().CreateException("Error in DoCreateSerializationTables", e);
                 }
             }
         }


         /// <summary>
         /// Puts the owner's CREATE TABLE and its ALTER TABLE primary key on ownerPrefix plus "Id"
         /// in front of strOtherRet. The owner table therefore comes before the child DDL and
         /// foreign keys already collected, and its generated name is returned through tableName.
         /// </summary>
         internal string ReturnOtherRet(string strOtherRet, Type originalType, string objectName, string ownerPrefix, TableField[] tableFields , out string tableName)
         {
             tableName = ObjectSerializer.Instance.GenerateTableName(objectName, originalType, null); 

             strOtherRet = new DdlUtility().BuildCreateStatement(tableName, tableFields) 
                 + new DdlUtility().StatementSeparator + "\n\n"
                 + $"ALTER TABLE {ownerPrefix}{originalType.ExtractName(objectName)} ADD CONSTRAINT"
                 + $" PK_{ownerPrefix}{originalType.ExtractName(objectName)} PRIMARY KEY ({ownerPrefix}Id)"
                 + $"{new DdlUtility().StatementSeparator}\n\n" + strOtherRet;

             return strOtherRet;
         }

         /// <summary>
         /// Resets serialization state, names the target table, and has DoSerialize write the
         /// object, returning a count through num. After that it tries each foreign key held in
         /// ForeignKeyConstraints.
         /// </summary>
         internal void SerializeToDatabaseInternal(object objectToSerialize, string objectName, out string insertedInTable, out int num)
         {
             ObjectSerializer.Instance.ResetSerialization();

             insertedInTable = ObjectSerializer.Instance.BuildTableName(objectToSerialize, objectName, null);

             num= ObjectSerializer.Instance.DoSerialize(objectToSerialize, objectName, insertedInTable);

             foreach (var fkConstraint in ObjectSerializer.Instance.ForeignKeyConstraints)
             {
                 // The schema's table names are read again for each constraint, and Item1 of each
                 // entry is the table name.
                 var schemaTableNames = DbSchema.Instance.GetTableNames();
                 try
                 {
                     var schemaTableNamesList = new List<string>();

                     for (var i = 0; i < schemaTableNames.Count; i++) schemaTableNamesList.Add(schemaTableNames[i].Item1);
                     new ExecuteUtility().ExecuteCreateForeignKey(schemaTableNamesList, fkConstraint);
                 }
                 catch (Exception x)
                 {
                     // A constraint that fails is only traced, so the remaining constraints are
                     // still tried and the serialization result stands.
                     Trace.Write(x);
                 }
             }
         }

    }
}
