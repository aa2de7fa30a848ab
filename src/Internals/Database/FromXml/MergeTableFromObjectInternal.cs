/*
 * Maps a .NET object graph onto database tables and copies objects between the two.
 * BuildStatementsForDatabase fills the shared mapping state (TablesMappingsField, _tablesToCreate,
 * ArrayTypesField) and emits CREATE TABLE, primary key, foreign key and unique constraint
 * statements. ProcessTableGivenNamesInternal saves one object as a row: it gathers member values
 * into a name-keyed dictionary, recurses into referenced objects, fills missing primary keys,
 * writes the row through a DataSet, then stores array items and many-to-many links.
 * CreateAndValorizeTargetObjectInternal reads rows back into new objects. CreateImmediatlyField
 * decides whether statements run at once through SetUtility or are appended to SqlBufferField, and
 * this also changes when queued foreign keys are emitted.
 */
using System.Data;
using CoreLibrary.Conversion;
using CoreLibrary.Model.EventArgs;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.StatementBuilder;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.StatementBuilder;
using DataAccessLibrary.DataAccess.Types;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Database.Batch;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.FromXml;
using DataAccessLibrary.Database.FromXml.MergeTableUtility;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Database.TableValues;
using DataAccessLibrary.Database.ToFromDatabase;
using DataAccessLibrary.Internals.Database.FromXml.TableMappings;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.Delegates.Database;
using DataAccessLibrary.Model.EventArgs.Datadase;
using DataAccessLibrary.Model.Models.Attributes;
using DataAccessLibrary.Utility.Base.StringHelpers;
using DataAccessLibrary.Utility.Base.WebForms;
using DataAccessLibrary.Utility.HelperClasses;
using DataAccessLibrary.Utility.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace DataAccessLibrary.Internals.Database.FromXml
{
// ReSharper disable once InconsistentNaming
    internal class MergeTableFromObjectInternal
    {
        #region Fields

        /// <summary>
        /// Foreign key statements waiting for their target table, keyed by that target table's
        /// name. Each entry pairs the statement with the referenced column, which needs a unique or
        /// primary key constraint first. AddForeignKeyToCreateList fills it, and
        /// CreateForeignKeysOnDatabase empties and removes an entry, so each queued statement is
        /// emitted once.
        /// </summary>
        readonly Dictionary<string, List<WritableTuplet<string, string>>> _foreignKeysToCreate = 
			new Dictionary<string, List<WritableTuplet<string, string>>> ();

		/// <summary>
		/// Passed to TablesMappingsInitializer on every InitializeTablesMappings call, so what that
		/// initializer records here persists across calls.
		/// </summary>
		readonly List<string> _tables = new List<string> ();
        /// <summary>
        /// Null until the first BuildStatementsForDatabase call, and its being non-null is what
        /// stops later calls from initializing the mappings again. For each entry, Item1 false
        /// means DoCreateTable still has to create the table, Item2 is the mapping key (source type
        /// name), Item3 the table name and Item4 the column list.
        /// </summary>
        private List<WritableTuplet<bool, string, string, List<WritableTuplet<string, string, DbType, int>>>> _tablesToCreate =
            null;

        /// <summary>
        /// True: DDL, ALTER and queued foreign key statements run at once through SetUtility.
        /// False: they are appended to SqlBufferField, and BuildStatementsForDatabase clears that
        /// buffer at its start.
        /// </summary>
        internal bool CreateImmediatlyField;
		internal string ErrorDetailsField;
		/// <summary>
		/// Accumulated script for the buffered mode. Most statements end with
		/// BatchDataBaseUtility's short separator plus a newline. Unique constraints end with
		/// "\nGO\n\n".
		/// </summary>
		internal StringBuilder SqlBufferField = new StringBuilder ();

		internal MergeTableFromObject MergeTableFromObjectField;
		internal TableMappingsType TablesMappingsField;
		internal WritableTuplet<string, string[]>[] TableNamesField;

		/// <summary>
		/// Element types reported by InitializeTablesMappings. ProcessArrayProperties looks them up
		/// by list type name to find the table that an array property's items are saved to.
		/// </summary>
		internal List<Type> ArrayTypesField = new List<Type> ();

		/// <summary>
		/// Forwarded to the mappings initializer. CreateTableToSaveToDb also checks it to choose
		/// how a list type's source column name is found when the name carries the id suffix.
		/// </summary>
		internal bool UsePrefixField;
		/// <summary>
		/// ProcessValue reads readable properties when this is true and fields when it is false.
		/// </summary>
		internal bool UsePropertiesField;

		/// <summary>
		/// The first ProcessTableGivenNamesInternal call checks whether any mapped table is
		/// missing. Setting this to true afterwards skips that schema round trip on later calls.
		/// </summary>
		internal bool CheckDone;

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Used only by the static Instance below. The resulting object has no owner and no
        /// mappings.
        /// </summary>
        MergeTableFromObjectInternal()
		{
		}

		internal MergeTableFromObjectInternal (MergeTableFromObject mergeTableFromObject)
		{
			MergeTableFromObjectField = mergeTableFromObject;

			// The mappings collection is built from the owner, so every mapping lookup in this
			// class works on the owner's tables.
			TablesMappingsField = new TableMappingsType (mergeTableFromObject);
			
			CheckDone = false;
		}

        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Step for string column sizes, stored per session under "m_StringSize" and set to 25 on
        /// the first read. DoCreateTable gives AnsiString columns this size, and both
        /// EnsureFieldSize overloads grow columns in multiples of it: a 60-character value with
        /// step 25 gives (60/25+1)*25 = 75.
        /// </summary>
        internal int StringSizeProperty
        {
            get
			{
				if (HttpContext.Instance.Session["m_StringSize"] == null)
				{
                    HttpContext.Instance.Session["m_StringSize"] = 25;
				}
                return (int) HttpContext.Instance.Session["m_StringSize"];
            }

            set
            {
                HttpContext.Instance.Session["m_StringSize"] = value;
            }
        }

        public TableMappingsType TableMappings
        {
            get
            {
                return TablesMappingsField;
            }
        }

        #endregion Public Properties

        #region Public Events

        public event MergeTableFromObject.InfoMessageEventHandler InfoMessage;
        public event MergeTableFromObject.MappingEventHandler TablesCreated;

        #endregion Public Events

        #region Public Methods and Operators

        /// <summary>
        /// Records the foreign key named by fieldMapping.Item1 on mapping. A new key gets a
        /// definition built from Item2 to Item5 and returns -1. An existing key is rebuilt, but it
        /// keeps the target type it already had, and fieldMapping.Item3 is ignored. The method then
        /// looks for the column that holds the key, first by field name Item2 and then by the
        /// target type's primary key column. It renames that column's property to the key and
        /// returns its index, or -1 if neither lookup finds the column.
        /// </summary>
        public int AddForeignKeyDefinition(
			TableMappingsType tablesMappings, 
			WritableTuplet<string, string, Type, string, Type> fieldMapping, 
			TableMapping mapping)
		{
			int dupIndex = -1;
			if (!mapping.ForeignKeys.ContainsKey(fieldMapping.Item1))
			{
				ForeignKeyDefinition fk = ForeignKeyDefinition.Create (mapping, fieldMapping.Item2, fieldMapping.Item3, fieldMapping.Item4, fieldMapping.Fifth);
				
				mapping.ForeignKeys.Add (fieldMapping.Item1, fk);
			}
			else
			{
				mapping.ForeignKeys[fieldMapping.Item1] = ForeignKeyDefinition.Create (mapping, fieldMapping.Item2, mapping.ForeignKeys[fieldMapping.Item1].TargetTableType, fieldMapping.Item4, fieldMapping.Fifth);

				string findName = fieldMapping.Item2;
				// The second argument false is also passed to the other lookups in this file that
				// can miss. The code then tests the result for a negative index (or for null)
				// instead of expecting an exception.
				dupIndex = mapping.FindIndexByFieldName (findName, false);
				if (dupIndex < 0)
				{
					string typeName = mapping.ForeignKeys[fieldMapping.Item1].TargetTableType.Name;
                    if (tablesMappings.ContainsKey(typeName))
					{
                        dupIndex = mapping.FindIndexByFieldName(tablesMappings[typeName].FindFieldNameByPropertyName(tablesMappings[typeName].PrimaryKeyPropertyName), false);
					}
				}
                
				if (dupIndex >= 0)
				{
					// After this, lookups by property name for the foreign key name find this
					// column.
					mapping.PropertyTableFields[dupIndex].Item1 = fieldMapping.Item1;
				}
			}

			return dupIndex;
        }

        #endregion Public Methods and Operators

        #region Methods

        /// <summary>
        /// Raises InfoMessage with this object as sender, and only when there is a subscriber.
        /// </summary>
        protected virtual void OnInfoMessage(ValueEventArgs<string> e)
		{
			if (InfoMessage != null)
			{
				InfoMessage (this, e);
			}
		}

		/// <summary>
		/// Raises TablesCreated with this object as sender. BuildStatementsForDatabase invokes the
		/// event itself, passing the owner as sender instead.
		/// </summary>
		protected virtual void OnTablesCreated(MappingsArgs e)
		{
			if (TablesCreated != null)
			{
				TablesCreated (this, e);
			}
		}

        #endregion Methods

        #region Public Methods

        /// <summary>
        /// Builds objects from rows selected by the primary key values. If sourceType.Name equals
        /// sourceTypeName, each row fills a fresh instance of sourceType and the instance from the
        /// last row is returned, or null when no row matches. Otherwise sourceType is treated as an
        /// array type: each row fills a new element, the array grows by one per row, and the array
        /// is returned, with length 0 when no row matches.
        /// </summary>
        internal object CreateAndValorizeTargetObjectInternal(
			MergeTableFromObject localMergeTableFromObject, 
			Type sourceType, 
			string sourceTypeName, 
			WritableTuplet<string, Type>[] primaryKeys, 
			object[] values)
		{
			object returnValue = null;

			DbDataReader dbDataReader = CreateSelectAndReadFromDatabase (localMergeTableFromObject, sourceTypeName, primaryKeys, values);

			PropertyInfo[] properties;
			FieldInfo[] fields;
			// When the names differ, members are read from the array's element type, because the
			// rows describe elements, not the array.
			if (sourceType.Name == sourceTypeName)
			{
				localMergeTableFromObject.GetTypePropertiesOrFields (sourceType, out properties, out fields);
			}
			else
			{
				localMergeTableFromObject.GetTypePropertiesOrFields (sourceType.GetElementType (), out properties, out fields);
			}
			int index = 0;
			Array objects = null;
			Type elementType = null;
            if (sourceType.Name != sourceTypeName)
			{
				elementType = sourceType.GetElementType ();
				// An empty array is created up front, so a query that returns no rows still yields
				// a zero-length array instead of null.
				objects = Array.CreateInstance (elementType ?? typeof (object), index);
			}
			while (dbDataReader.Read ())
			{
				index++;
				if (sourceType.Name != sourceTypeName)
				{
					// Each row copies the old array into a new one that is one slot longer. With
					// three rows the lengths go 1, 2, 3, and each new instance lands in the last
					// slot.
					Array previousObjects = objects;
					objects = Array.CreateInstance (elementType ?? typeof (object), index);
					if (previousObjects != null)
					{
						for (int j = 0; j < previousObjects.Length; j++)
						{
							objects.SetValue (previousObjects.GetValue (j), j);
						}
					}
				}
				ConstructorInfo constructor;
				// A type without a public parameterless constructor yields no instance, so that
				// row is skipped. It still counts toward the array length, so its slot stays null.
				if (elementType != null)
				{
					constructor = elementType.GetConstructor (new Type[0]);
				}
				else
				{
					constructor = sourceType.GetConstructor (new Type[0]);
				}
				if (constructor != null)
				{
					returnValue = constructor.Invoke (new Object[0]);
					if (sourceType.Name != sourceTypeName)
					{
						if (objects != null)
						{
							objects.SetValue (returnValue, objects.Length - 1);
						}
					}
					// done is overwritten by each property, so only the last property's result
					// decides whether the field loop below runs.
					bool done = false;
					if (properties != null)
					{
						for (int j = 0; j < properties.Length; j++)
						{
							Type propertyType = properties[j].PropertyType;
							string name = properties[j].Name;

							if (elementType != null)
							{
								// Each element property opens its own child query, keyed by column
								// 2 of the current parent row. An empty child result counts as
								// done. The child reader is closed before the next property is
								// processed.
								DbDataReader dbDataReaderChilds = GetDbDataReaderChilds (localMergeTableFromObject, dbDataReader, elementType);
								if (dbDataReaderChilds.Read ())
								{
									done = ProcessPropertyOrField (localMergeTableFromObject, returnValue, name, properties, j, elementType,
                                        dbDataReaderChilds, propertyType);
								}
								else
								{
									done = true;
								}
                                dbDataReaderChilds.Close();
							}
							else
							{
								done = ProcessPropertyOrField (localMergeTableFromObject, returnValue, name, properties, j, sourceType, 
									dbDataReader, propertyType);
							}
						}
					}
					if (fields != null && !done)
					{
						for (int j = 0; j < fields.Length; j++)
						{
							Type fieldType = fields[j].FieldType;
							string name = fields[j].Name;
							if (elementType != null)
							{
								DbDataReader dbDataReaderChilds = GetDbDataReaderChilds (localMergeTableFromObject, dbDataReader, elementType);
                                if (dbDataReaderChilds.Read())
                                {
                                    ProcessPropertyOrField(localMergeTableFromObject, returnValue, name, fields, j, elementType,
                                        dbDataReaderChilds, fieldType);
                                }
                                dbDataReaderChilds.Close();
							}
							else
							{
								ProcessPropertyOrField (localMergeTableFromObject, returnValue, name, fields, j, sourceType, 
									dbDataReader, fieldType);
							}
						}
					}
                }
            }

            //finish read database
            dbDataReader.Close ();
            // The reader is already closed at this point. In the array case the array replaces the
            // last created instance as the result.
            if (sourceType.Name != sourceTypeName)
            {
                returnValue = objects;
            }

            return returnValue;
        }

		/// <summary>
		/// Exactly one out array is non-null: the properties when useProperties is true, otherwise
		/// the fields. The four true flags are passed straight to ReflectionHelper.
		/// </summary>
		internal void GetTypePropertiesOrFields (bool useProperties, Type sourceType, out PropertyInfo[] properties, out FieldInfo[] fields)
		{
			if (useProperties)
			{
				properties = ReflectionHelper.Instance.GetAllProperties (sourceType, true, true, true, true);
				fields = null;
			}
			else
			{
				fields = ReflectionHelper.Instance.GetAllFields (sourceType, true, true, true, true);
				properties = null;
			}
		}

		/// <summary>
		/// Acts only when ExtractFieldNameSizeByAttributes finds attributes on the member. That
		/// call can rename propertyOrFieldName and set tableFieldSize, which otherwise stays -1. If
		/// the member is not yet mapped, a column is added to the source type's mapping. The
		/// mapping is created first when it is missing, and in that case tableName is re-resolved
		/// for the caller. The attributes are returned so ProcessValueGivenAttributes can apply a
		/// FieldNameAttribute.
		/// </summary>
		private void CompletePropertyFieldToTableFieldMapping (Type sourceType, ref string tableName, Type propertyOrFieldType, ref string propertyOrFieldName,
			MemberInfo memberInfo, out int tableFieldSize, out object[] attributes)
		{
			tableFieldSize = -1;
			attributes = new MergeTableFromObjectUtility().ExtractFieldNameSizeByAttributes(memberInfo,
                ref propertyOrFieldName, ref tableFieldSize);

            if (attributes != null && attributes.Length > 0)
            {
                if (TablesMappingsField.ContainsKey(sourceType.Name))
                {
                    if (TablesMappingsField[sourceType.Name].FindIndexByPropertyName(propertyOrFieldName, false) < 0)
                    {
                        // The column name is first passed through GetPatchedIdentifier, then made
                        // distinct from the existing column names of this mapping, so two members
                        // never share a column.
                        string fieldName = new BatchDataBaseUtility().GetPatchedIdentifier(
                            propertyOrFieldName, 0, false);
                        fieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(
                            TablesMappingsField[sourceType.Name].PropertyTableFields, fieldName);
                        TablesMappingsField[sourceType.Name].PropertyTableFields.Add(new WritableTuplet
                            <string, string, DbType, int>(propertyOrFieldName, fieldName,
                                DbTypeMapper.Instance.ToDbType(propertyOrFieldType),
                                tableFieldSize));
                    }
                }
                else
                {
                    WritableTuplet<string, string, Type, string, Type>[] emptyArray = new WritableTuplet
                        <string, string, Type, string, Type>[0];
                    // A new mapping starts with no foreign keys (the empty array). It is added
                    // before the table name lookup so that GetMappedTableName can find it.
                    TablesMappingsField.Add(sourceType.Name, new TableMapping().CreateAndAdd(TablesMappingsField, 
                        sourceType, tableName, null,
						emptyArray));
                    tableName = new SearcherUtility().GetMappedTableName(
                        TablesMappingsField, MergeTableFromObjectField.TableNames, sourceType.Name);
                    string fieldName = new BatchDataBaseUtility().GetPatchedIdentifier(propertyOrFieldName,
                        0, false);
                    fieldName = new MergeTableFromObjectUtility().GetFieldNameRemovingCollision(
                        TablesMappingsField[sourceType.Name].PropertyTableFields, fieldName);
                    TablesMappingsField[sourceType.Name].PropertyTableFields.Add(new WritableTuplet
                        <string, string, DbType, int>(propertyOrFieldName, fieldName,
                            DbTypeMapper.Instance.ToDbType(propertyOrFieldType),
                            tableFieldSize));
                }
            }
        }

        /// <summary>
        /// Builds and runs a SELECT of the mapped columns for sourceTypeName, filtered on every
        /// primary key. Each key gets a null-safe test that uses its positional placeholder twice,
        /// so a null value matches rows whose key is NULL. With keys A and B the filter is "(A =
        /// {0} OR (A IS NULL AND {0} IS NULL)) AND (B = {1} OR (B IS NULL AND {1} IS NULL))".
        /// values must be in the same order as primaryKeys, and the caller must close the returned
        /// reader.
        /// </summary>
        private DbDataReader CreateSelectAndReadFromDatabase(MergeTableFromObject localMergeTableFromObject,
			string sourceTypeName, WritableTuplet<string, Type>[] primaryKeys, object[] values)
        {
			TableMapping tableMapping = localMergeTableFromObject.TableMappings[sourceTypeName];

			List<WritableTuplet<string, string, DbType, int>> propertyTableFields = tableMapping.PropertyTableFields;
			string sqlSelect = @"SELECT ";
            for (int i = 0; i < propertyTableFields.Count; i++)
            {
                // An array property has no column here: its rows are in its link table.
                if (CheckIfPropertyIsArrayType (tableMapping.ArrayProperties, propertyTableFields[i].Item1)) continue;
                sqlSelect += propertyTableFields[i].Item2;
                if (i != propertyTableFields.Count - 1)
                {
                    sqlSelect += ", ";
                }
            }
			// Needed when the last mapped member is an array property: the column before it has
			// already added ", ", so without this the statement would end with a dangling comma.
			sqlSelect = sqlSelect.TrimEnd (',', ' ');
			// Only the table name is wrapped in the database delimiters. Column names and key
			// names go in as they are.
			sqlSelect += " FROM " + DataBase.Instance.BeginDelimiter + tableMapping.TableName + DataBase.Instance.EndDelimiter + " WHERE ";
            for (int i = 0; i < primaryKeys.Length; i++)
            {
                sqlSelect += @"(" + primaryKeys[i].Item1 + @" = {" + i + @"} OR (" + primaryKeys[i].Item1 + @" IS NULL AND {" + i + @"} IS NULL))";
                if (i != primaryKeys.Length - 1)
                {
                    sqlSelect += @" AND ";
                }
            }
            return DataReaderUtility.Instance.GetDataReader (sqlSelect, values);
        }

        /// <summary>
        /// Discover if type is handling on our system.
        /// </summary>
        private bool DiscoverIfValueIsBasicType(Type type)
        {
            bool basicType = false;
            if ((type.IsSubclassOf(typeof(Enum))) ||
                (type == typeof(string)) ||
                (type == typeof(int)) ||
                (type == typeof(short)) ||
                (type == typeof(long)) ||
                (type == typeof(byte)) ||
                (type == typeof(DateTime)) ||
                (type == typeof(bool)) ||
                (type == typeof(decimal)) ||
                (type == typeof(double)) ||
                (type == typeof(float)) ||
                (type == typeof(UInt32)) ||
                (type == typeof(UInt16)) ||
                (type == typeof(UInt64)))
            {
                basicType = true;
            }
            return basicType;
        }

        /// <summary>
        /// Selects the element type's rows whose primary key equals ordinal 2 of the parent
        /// reader's current row. Only that single value is bound, as placeholder {0}. The caller
        /// reads from the returned reader and must close it.
        /// </summary>
        private DbDataReader GetDbDataReaderChilds(MergeTableFromObject localMergeTableFromObject, DbDataReader dbDataReader, Type elementType)
        {
			string sourceTypeName = elementType.Name;
			TableMapping mappings = localMergeTableFromObject.TableMappings[sourceTypeName];
            // The key columns come from the live table schema through ImportExportUtility, not
            // from the mapping.
            WritableTuplet<string, Type>[] primaryKeys = new ImportExportUtility().GetTablePrimaryKeys(mappings.TableName);
            DbDataReader dbDataReaderChilds = CreateSelectAndReadFromDatabase(localMergeTableFromObject, elementType.Name, primaryKeys, 
				new object[]
				{
                                                    dbDataReader[2]
				});
            return dbDataReaderChilds;
        }

        /// <summary>
        /// Reflection setters get null instead of DBNull, so reference-typed members end up null
        /// for NULL columns.
        /// </summary>
        private object GetTrueValue(object value)
		{
			if (value == DBNull.Value)
			{
				value = null;
			}
			return value;
		}

        /// <summary>
        /// Sets one member of targetObject from the current row. A basic type reads the column
        /// mapped to the member's name and returns true when such a column exists. Any other type
        /// is loaded as a nested object through a recursive CreateAndValorizeTargetObject call,
        /// keyed by a foreign key value taken from the current row; that path always returns false.
        /// </summary>
        private bool ProcessPropertyOrField(MergeTableFromObject localMergeTableFromObject, object targetObject, string name, MemberInfo[] fieldsOrProperties, int ip, 
			Type sourceType, DbDataReader dbDataReader, Type type)
		{
			bool done = false;
			
			string elementTypeName = sourceType.Name;
			// Array source types use the mapping of their list type name, which is where array
			// members are registered.
			if (elementTypeName.EndsWith ("[]"))
			{
				elementTypeName = new MergeTableFromObjectUtility ().GetListTypeName (sourceType);
			}
			TableMapping sourceMapping = localMergeTableFromObject.TableMappings[elementTypeName];

			// Starts as the same object as sourceMapping. sourceMapping moves to the element's
			// list mapping when the member's own type is an array, and that difference selects the
			// 1-to-N branch below.
			TableMapping childElementMapping = localMergeTableFromObject.TableMappings[elementTypeName];

			List<WritableTuplet<string, string, DbType, int>> fields = sourceMapping.PropertyTableFields;

			elementTypeName = type.Name;
			if (elementTypeName.EndsWith ("[]"))
			{
				elementTypeName = new MergeTableFromObjectUtility ().GetListTypeName (type);
				sourceMapping = localMergeTableFromObject.TableMappings[elementTypeName];
			}
			
			if (!DiscoverIfValueIsBasicType (type))
			{
				// External Model
				object externalModel = null;
				ForeignKeyDefinition foreignKey = null;
				string find = null;
				WritableTuplet<string, Type>[] primaryKeys;
				if (sourceMapping == childElementMapping)
				{
					// Plain reference member: the foreign key must point at this member's type and
					// at its first primary key column. The dictionary key under which that
					// definition is stored becomes the property whose column holds the value.
					primaryKeys = new ImportExportUtility ().GetTablePrimaryKeys (localMergeTableFromObject.TableMappings[elementTypeName].TableName);
					foreach (ForeignKeyDefinition item in sourceMapping.ForeignKeys.Values)
					{
						if (item.TargetTableType.Name == elementTypeName &&
						    item.TargetTableTypePropertyName == primaryKeys[0].Item1)
						{
							foreignKey = item;
							foreach (string key in sourceMapping.ForeignKeys.Keys)
							{
								if (sourceMapping.ForeignKeys[key] == foreignKey)
								{
									find = key;
									break;
								}
							}
							break;
						}
					}
				}
				// 1 TO N
				else
				{
					// Collection member: the foreign key is stored under the source type's name.
					// Its SourcePropertyName overwrites the first key column name, so the child
					// query filters on the column that points back to the parent.
					primaryKeys = new ImportExportUtility ().GetTablePrimaryKeys (childElementMapping.TableName);
					for (int k = 0; k < primaryKeys.Length; k++)
					{
						foreach (string key in sourceMapping.ForeignKeys.Keys)
						{
							if (key == sourceType.Name)
							{
								primaryKeys[0].Item1 = sourceMapping.ForeignKeys[key].SourcePropertyName;
								find = sourceMapping.ForeignKeys[key].TargetTableTypePropertyName;
								foreignKey = sourceMapping.ForeignKeys[key];
								break;
							}
						}
						if (foreignKey != null)
						{
							break;
						}
					}
				}
				// With no matching foreign key, externalModel stays null. The null-safe filter in
				// CreateSelectAndReadFromDatabase then matches rows whose key column is NULL.
				if (foreignKey != null)
				{
                    string findFieldName = childElementMapping.FindFieldNameByPropertyName(find);
					externalModel = dbDataReader[findFieldName];
				}
				object returnValue = new MergeTableFromObject().CreateAndValorizeTargetObject (localMergeTableFromObject, 
					type, elementTypeName, primaryKeys,
					new[] {externalModel});
				SetPropertyFieldValue (returnValue, fieldsOrProperties, ip, type, targetObject, name);
			}
			else
			{
				// A basic member with no mapped column leaves the target member unset and returns
				// false.
				for (int j = 0; j < fields.Count; j++)
				{
					if (fields[j].Item1 == name)
					{
						object value = GetTrueValue (dbDataReader[fields[j].Item2]);
						done = true;
						SetPropertyFieldValue (value, fieldsOrProperties, ip, type, targetObject, name);
						break;
					}
				}
			}

			return done;
		}

        /// <summary>
        /// Decides between property and field from the runtime element type of the array. A
        /// PropertyInfo[] passed as MemberInfo[] keeps PropertyInfo as its element type, so
        /// GetElementType still tells the two apart. Properties are set by name with empty index
        /// arguments. Fields use the FieldInfo at position ip.
        /// </summary>
        private void SetPropertyFieldValue(object value, MemberInfo[] fieldsOrProperties, int ip, Type type, object targetObject, string name)
        {
            bool isProperty = false;
            if (fieldsOrProperties != null && fieldsOrProperties.GetType().GetElementType() == typeof(PropertyInfo))
            {
                isProperty = true;
            }
			if (isProperty)
			{
				ReflectionExecuter.Instance.SetPropertyValue (targetObject, name, type, value, new Type[0], new ParameterModifier[0], new object[0]);
			}
			else
			{
				ReflectionExecuter.Instance.SetFieldValue (targetObject, fieldsOrProperties != null ? fieldsOrProperties[ip].Name : null, ((FieldInfo) (fieldsOrProperties != null ? fieldsOrProperties[ip] : null))?.FieldType, value);
			}
        }

        /// <summary>
        /// Returns the primary key property name of sourceType. The first call initializes every
        /// mapping reachable from sourceType, records array element types and fills
        /// _tablesToCreate. Later calls only read the key from the existing mapping, so sourceType
        /// must already be mapped by then. Tables still flagged false are created when
        /// doCreateTables is set.
        /// </summary>
        internal string BuildStatementsForDatabase(Type sourceType, bool doCreateTables)
        {
            if (!CreateImmediatlyField)
            {
                MergeTableFromObjectField.ClearSqlBuffer();
            }
            string primaryKey = null;

            if (_tablesToCreate == null)
            {
                List<Type> arrayTypes;
                TablesMappingsInitializer initializationUtility = new TablesMappingsInitializer();
                // The InfoMessage delegate and this object are passed on, so the initializer can
                // report progress through this class's event.
                initializationUtility.InitializeTablesMappings(sourceType, out primaryKey, true, 
                    UsePrefixField, TablesMappingsField, _tables, InfoMessage, this, 
                    ref _tablesToCreate, UsePropertiesField, out arrayTypes);
                if (arrayTypes != null)
                {
                    ArrayTypesField.AddRange(arrayTypes);
                }
            }
            else
            {
                primaryKey = TablesMappingsField[sourceType.Name].PrimaryKeyPropertyName;
            }

            if (doCreateTables && _tablesToCreate != null)
            {
                for (int i = 0; i < _tablesToCreate.Count; i++)
                {
                    if (!(_tablesToCreate[i].Item1))
                    {
                        Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> arrayProperties
                            = TablesMappingsField[_tablesToCreate[i].Item2].ArrayProperties;

						DoCreateTable (_tablesToCreate[i].Item2, _tablesToCreate[i].Item3, _tablesToCreate[i].Item4,
                            arrayProperties);
                    }
                }
            }

            // In buffered mode the queued foreign keys are flushed only after every CREATE TABLE
            // has been appended, so the script creates each referenced table before any constraint
            // that points at it. In immediate mode they are flushed as each target table is
            // created instead.
            if (!CreateImmediatlyField)
            {
                foreach (string t in TablesMappingsField.Keys)
                {
                    if (_foreignKeysToCreate.ContainsKey(TablesMappingsField[t].TableName))
                    {
                        CreateForeignKeysOnDatabase(TablesMappingsField[t].TableName);    
                    }
                }
            }

            if (TablesCreated != null)
            {
				TablesCreated (MergeTableFromObjectField, new MappingsArgs (TablesMappingsField));
            }
            return primaryKey;
        }

		/// <summary>
		/// True when any array-property entry's Item1 names propertyName. A null or empty
		/// dictionary gives false.
		/// </summary>
		internal bool CheckIfPropertyIsArrayType(
			Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> arrayProperties,
			string propertyName)
		{
			bool returnValue = false;
			if (arrayProperties != null && arrayProperties.Count > 0)
			{
				foreach (string key in arrayProperties.Keys)
				{
					if (arrayProperties[key].Item1 == propertyName)
					{
						returnValue = true;
						break;
					}
				}
			}

			return returnValue;
		}

		private void AddForeignKeyToCreateList (string strSql, string targetField, string fkTargetTableName)
		{
			if (!_foreignKeysToCreate.ContainsKey (fkTargetTableName))
			{
				_foreignKeysToCreate.Add (fkTargetTableName, new List<WritableTuplet<string, string>> ());
			}
			_foreignKeysToCreate[fkTargetTableName].Add (WritableTuplet<string, string>.Create (strSql, targetField));
		}

		/// <summary>
		/// The caller must check that tableName has an entry, because the indexer needs one; both
		/// callers here do. Before each statement, the referenced column gets a unique constraint
		/// unless it already has a key, because a foreign key must reference a key or unique
		/// column. Removing the entry afterwards keeps a later flush from emitting the statements
		/// again.
		/// </summary>
		private void CreateForeignKeysOnDatabase (string tableName)
		{
			foreach (WritableTuplet<string, string> tuplet in _foreignKeysToCreate[tableName])
			{
				EnsureUniqueConstraintOnTarget (tableName, tuplet.Item2);
				if (CreateImmediatlyField)
				{
					SetUtility.Instance.SetData (tuplet.Item1);
				}
				else
				{
					SqlBufferField.Append (tuplet.Item1 + new BatchDataBaseUtility ().ShortSeparatorString + '\n');
				}
			}
			_foreignKeysToCreate.Remove (tableName);
		}

		/// <summary>
		/// Emits the CREATE TABLE and then the primary key, if there is one. In immediate mode it
		/// next flushes foreign keys that were waiting for this table. It then builds one foreign
		/// key per definition of the source type that has no many-to-many type. Each statement runs
		/// at once only in immediate mode and only when the target table already exists; otherwise
		/// it is queued under the target table.
		/// </summary>
		private void CreateTableToSaveToDb (string sourceTypeName, string tableName, TableField[] fields, 
			string primaryKeyTableField)
		{
			string strSql;
			strSql = new DdlUtility ().BuildCreateStatement (tableName, fields);

			if (!CreateImmediatlyField)
			{
				SqlBufferField.Append (strSql + new BatchDataBaseUtility ().ShortSeparatorString + '\n');
			}
			else
			{
				SetUtility.Instance.SetData (strSql);
			}

			if (primaryKeyTableField != null)
			{
				strSql = new DdlUtility ().BuildPrimaryKey (tableName, primaryKeyTableField);

				if (!CreateImmediatlyField)
				{
					SqlBufferField.Append (strSql + new BatchDataBaseUtility ().ShortSeparatorString + '\n');
				}
				else
				{
					SetUtility.Instance.SetData (strSql);
				}
			}

			// Foreign Keys
			if (CreateImmediatlyField && _foreignKeysToCreate.ContainsKey(tableName))
			{
				CreateForeignKeysOnDatabase (tableName);
			}
			foreach (string key in TablesMappingsField[sourceTypeName].ForeignKeys.Keys)
			{
				string patchedSourceFieldName;
				string targetFieldName;

				Type type = TablesMappingsField[sourceTypeName].ForeignKeys[key].TargetTableType;
				string entityListTypeName = new MergeTableFromObjectUtility ().GetListTypeName (type);
				string entityTableName = TablesMappingsField[entityListTypeName].TableName;
				string targetName = TablesMappingsField[sourceTypeName].ForeignKeys[key].TargetTableTypePropertyName;
				string childEntityNameInLoop = TablesMappingsField[sourceTypeName].ForeignKeys[key].TargetTableType.Name;
				string fieldName = TablesMappingsField[sourceTypeName].ForeignKeys[key].SourcePropertyName;

				// Source types named like lists ("...ListType" or "...List") resolve column names
				// through the mappings, with fallbacks for names that end in "_" plus
				// NameSuggester's id suffix. Other types use the source property name directly
				// when it is already a column.
				if (sourceTypeName.EndsWith ("ListType") || sourceTypeName.EndsWith ("List"))
				{
					bool checkTableExistance = SchemaUtility.Instance.CheckTableExistance (tableName);
					patchedSourceFieldName = TablesMappingsField[sourceTypeName].FindFieldNameByPropertyName (fieldName, false);
					// With prefixes on, the suffix and its underscore are cut before the lookup: a
					// name of the form "Owner_" plus the suffix is looked up as "Owner". With
					// prefixes off, the name is used as the column name unchanged.
					if ((patchedSourceFieldName == null) && fieldName.EndsWith ("_" + NameSuggester.Instance.IdSuffix))
					{
						if (!UsePrefixField)
						{
							patchedSourceFieldName = fieldName;
						}
						else
						{
							patchedSourceFieldName = TablesMappingsField[sourceTypeName].FindFieldNameByPropertyName (fieldName.Substring (0, 
								fieldName.Length - NameSuggester.Instance.IdSuffix.Length - 1));
						}
					}
					else
					{
						patchedSourceFieldName = new MergeTableFromObjectUtility ().GetFieldNameBasedOnProperty (
							TablesMappingsField, patchedSourceFieldName, tableName, checkTableExistance, 
							sourceTypeName, fieldName, true);
					}

					SchemaUtility.Instance.CheckTableExistance (entityTableName);
					string entityListTypeNameInLoop = new MergeTableFromObjectUtility ().GetListTypeName (childEntityNameInLoop);
					
					targetFieldName = TablesMappingsField[entityListTypeNameInLoop].FindFieldNameByPropertyName (targetName, false);
					// For a suffixed target name that is not mapped, the bare name is tried first,
					// then the bare name followed by each entry of NamesToExcludeInPrefixes,
					// stopping at the first hit. A target name without the suffix that finds no
					// column throws.
					if ((targetFieldName == null) && targetName.EndsWith ("_" + NameSuggester.Instance.IdSuffix))
					{
						string targetNameWithoutIdSuffix = targetName.Substring (0, 
							targetName.Length - NameSuggester.Instance.IdSuffix.Length - 1);
						targetFieldName = TablesMappingsField[entityListTypeNameInLoop].FindFieldNameByPropertyName (targetNameWithoutIdSuffix, 
							false);
						if (targetFieldName == null)
						{
							for (int t = 0; t < NameSuggester.Instance.NamesToExcludeInPrefixes.Count; t++)
							{
								targetFieldName = TablesMappingsField[entityListTypeNameInLoop].FindFieldNameByPropertyName (targetNameWithoutIdSuffix + NameSuggester.Instance.NamesToExcludeInPrefixes[t], 
									t <= NameSuggester.Instance.NamesToExcludeInPrefixes.Count - 1);

								if (targetFieldName != null)
								{
									break;
								}
							}
						}
					}
					else if (targetFieldName == null)
					{
						throw new ExceptionThrower().CreateException("Unable to find " + targetName);
					}

				}
				else
				{
					// When the name is not a column of the source mapping, it is looked up as a
					// property of the referenced type's mapping, and a miss throws.
					if (TablesMappingsField[sourceTypeName].FindIndexByFieldName (fieldName, false) >= 0)
						patchedSourceFieldName = fieldName;
					else
					{
						patchedSourceFieldName = TablesMappingsField[childEntityNameInLoop].FindFieldNameByPropertyName (fieldName, false);
						if (patchedSourceFieldName == null)
						{
							throw new ExceptionThrower().CreateException("Unable to find " + fieldName);
						}
					}
					// For list-named target types the target property name is used as the column
					// name directly. For other target types it is translated through the target
					// mapping.
					if (entityListTypeName.EndsWith ("ListType") || entityListTypeName.EndsWith ("List"))
					{
						targetFieldName = targetName;
					}
					else
					{
						targetFieldName = TablesMappingsField[entityListTypeName].FindFieldNameByPropertyName (targetName);
					}
				}
				if (TablesMappingsField[sourceTypeName].ForeignKeys[key].ManyToManyType == null)
				{
					strSql = new DdlUtility ().BuildForeignKey (tableName, patchedSourceFieldName,
						TablesMappingsField[entityListTypeName].TableName, targetFieldName);

					string targetTableName = TablesMappingsField[entityListTypeName].TableName;
					string fieldNameToCreateUniqueconstraint;
					// The target column must exist in the target mapping. Otherwise building the
					// constraint fails with an exception naming the property.
					if (TablesMappingsField[entityListTypeName].FindIndexByFieldName (targetFieldName) >= 0)
					{
						fieldNameToCreateUniqueconstraint = targetFieldName;
					}
					else
					{
						throw new ExceptionThrower().CreateException("Unable to find PropertyName " + targetName);
					}
					
					if (CreateImmediatlyField)
					{
						if (SchemaUtility.Instance.CheckTableExistance (targetTableName))
						{
							EnsureUniqueConstraintOnTarget (entityTableName, fieldNameToCreateUniqueconstraint);
							SetUtility.Instance.SetData (strSql);
						}
						else
						{
							AddForeignKeyToCreateList (strSql, targetFieldName, targetTableName);
						}
					}
					else
					{
						AddForeignKeyToCreateList (strSql, targetFieldName, targetTableName);						
					}
				}
			}
		}

		/// <summary>
		/// Turns a mapping's column list into TableField definitions, leaving out array properties,
		/// which have no column, and passes them to CreateTableToSaveToDb. The mapping's tuples are
		/// changed in place, so later readers of the mapping see the adjusted sizes and types.
		/// </summary>
		private void DoCreateTable (string sourceTypeName, string tableName, 
			List<WritableTuplet<string, string, DbType, int>> thisTableMappingPropertyTableFields, 
			Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> arrayProperties)
		{
			List<TableField> fields = new List<TableField> ();
			string primaryKeyTableField = null;

			for (int k = 0; k < thisTableMappingPropertyTableFields.Count; k++)
			{
				string propertyName = thisTableMappingPropertyTableFields[k].Item1;
				if (!CheckIfPropertyIsArrayType (arrayProperties, propertyName))
				{
					if (thisTableMappingPropertyTableFields[k].Item3 == DbType.AnsiString)
					{
						// Every AnsiString column is sized to the current session's
						// StringSizeProperty, whatever size the mapping held before.
						if (thisTableMappingPropertyTableFields[k].Item4 != StringSizeProperty) 
						{
							thisTableMappingPropertyTableFields[k].Item4 = StringSizeProperty;
						}
					}
					fields.Add (new TableField
					{
						FieldName = thisTableMappingPropertyTableFields[k].Item2
					});
					// Object-typed columns hold references. They take the type of the referenced
					// type's primary key column, found through the foreign key whose
					// SourcePropertyName equals this column name. If no foreign key matches, they
					// fall back to Int32.
					if (thisTableMappingPropertyTableFields[k].Item3 == DbType.Object)
					{
						foreach (string key in TablesMappingsField[sourceTypeName].ForeignKeys.Keys)
						{
							if (TablesMappingsField[sourceTypeName].ForeignKeys[key].SourcePropertyName == thisTableMappingPropertyTableFields[k].Item2)
							{
								string primaryKeyProperty = TablesMappingsField[TablesMappingsField[sourceTypeName].ForeignKeys[key].TargetTableType.Name].PrimaryKeyPropertyName;
								thisTableMappingPropertyTableFields[k].Item3 = TablesMappingsField[TablesMappingsField[sourceTypeName].ForeignKeys[key].TargetTableType.Name].FindFieldTypeByPropertyName(primaryKeyProperty);
								break;
							}
						}
						if (thisTableMappingPropertyTableFields[k].Item3 == DbType.Object)
						{
							thisTableMappingPropertyTableFields[k].Item3 = DbType.Int32;
						}
					}
                    bool nullable;
                    // The mapped DbType is turned into a .NET type and then into the database's
                    // own type. The nullable out value is not used; AllowNull is set from the
                    // primary key test below.
                    fields[fields.Count - 1].FieldType = DatabaseTypes.Instance.DotNetToDbType(
                        DbTypeMapper.Instance.ToNetType(thisTableMappingPropertyTableFields[k].Item3), out nullable);
					// Only the primary key column is NOT NULL. Only one column is passed on as the
					// primary key: the last one whose property matches.
					if (TablesMappingsField[sourceTypeName].PrimaryKeyPropertyName == propertyName)
					{
						fields[fields.Count - 1].AllowNull = false;
						primaryKeyTableField = thisTableMappingPropertyTableFields[k].Item2;
					}
					else
					{
						fields[fields.Count - 1].AllowNull = true;
					}
					// Sizes apply only to ANSI string and binary columns. Other types keep the
					// TableField default.
					if (thisTableMappingPropertyTableFields[k].Item3 == DbType.AnsiString || 
						thisTableMappingPropertyTableFields[k].Item3 == DbType.AnsiStringFixedLength || 
						thisTableMappingPropertyTableFields[k].Item3 == DbType.Binary)
					{
						fields[fields.Count - 1].StringSize = thisTableMappingPropertyTableFields[k].Item4;
					}
				}
			}
			CreateTableToSaveToDb (sourceTypeName, tableName, fields.ToArray (), primaryKeyTableField);
		}

		/// <summary>
		/// Emits a unique constraint on the target column unless that column is already a primary
		/// or unique key. An existing table is checked against its schema metadata, after applying
		/// RemoveDups to both names. A table that is not yet created is checked against its
		/// mapping's primary key column instead.
		/// </summary>
		private void EnsureUniqueConstraintOnTarget (string targetTableName, string targetFieldName)
		{
			bool found = false;
			if (SchemaUtility.Instance.CheckTableExistance (targetTableName))
			{
				// Upper-cased to match metadata names when the database converts names to upper
				// case.
				if (DataBase.Instance.ConvertNamesToUpperCase && targetFieldName != null)
				{
					targetFieldName = targetFieldName.ToUpper ();
				}
				string[] primaryKeys = SchemaUtility.Instance.Metadata[targetTableName].PrimaryKeys;
				string[] uniqueKeys = SchemaUtility.Instance.Metadata[targetTableName].UniqueKeys;
				{
					foreach (string pk in primaryKeys)
					{
						if (new MergeTableFromObjectUtility().RemoveDups (pk) == new MergeTableFromObjectUtility().RemoveDups (targetFieldName))
						{
							found = true;
							break;
						}
					}
					for (int i = 0; ! found && i < uniqueKeys.Length; i++)
					{
						if (new MergeTableFromObjectUtility().RemoveDups (uniqueKeys[i]) == new MergeTableFromObjectUtility().RemoveDups (targetFieldName))
						{
							found = true;
						}
					}
				}
			}
			else if (new SearcherUtility ().FindTableMappingByTableName (TablesMappingsField, targetTableName) is TableMapping targetMapping)
			{
				if (targetMapping.FindFieldNameByPropertyName(
					targetMapping.PrimaryKeyPropertyName) == targetFieldName)
				{
					found = true;
				}
			}
			if (!found)
			{
				string uniqueConstraint = new DdlUtility ().BuildUniqueConstraint (targetTableName, targetFieldName);
				if (CreateImmediatlyField)
					SetUtility.Instance.SetData (uniqueConstraint);
				else
				{
					// In buffered mode an identical constraint already in the script is not
					// appended again, so several foreign keys pointing at the same column produce
					// one constraint.
					if (!SqlBufferField.ToString ().Contains (uniqueConstraint))
						SqlBufferField.Append (uniqueConstraint + "\nGO\n\n");
				}
			}
		}

        /// <summary>
        /// Copies a saved object's primary key values into values. When item is given, the values
        /// go under that column name. Without item, one call is made for each foreign key column of
        /// the referenced type's mapping that values lacks. With upper-casing on, both checks can
        /// pass for the same name, but ValuesAdd ignores the second add because the upper-case key
        /// already exists.
        /// </summary>
        internal void AddProcessedTablePrimaryKeysValues(TableMappingsType tableMappings, Dictionary<string, object> values, 
            Dictionary<string, ForeignKeyDefinition> fieldsMapping, string item, List<WritableTuplet<string, object>> listvalue)
        {
            if (item != null)
            {
                AddProcessedTablePrimaryKeysValuesInternal(values, 
                    fieldsMapping, listvalue, item);
            }
            else
            {
                foreach (string key in fieldsMapping.Keys)
                {
                    string fieldName = tableMappings[fieldsMapping[key].TargetTableType.Name].FindFieldNameByPropertyName(
                        fieldsMapping[key].SourcePropertyName);
                    if (DataBase.Instance.ConvertNamesToUpperCase && ! values.ContainsKey(fieldName.ToUpper()))
                    {
                        AddProcessedTablePrimaryKeysValuesInternal(values,
                            fieldsMapping, listvalue, fieldName);
                    }
                    if (!values.ContainsKey(fieldName))
                    {
                        AddProcessedTablePrimaryKeysValuesInternal(values,
                            fieldsMapping, listvalue, fieldName);
                    }
                }
            }
        }

        /// <summary>
        /// A single key value is stored under the foreign key column name item: listvalue [("ID",
        /// 5)] with item "CUSTOMER_ID" stores CUSTOMER_ID = 5. Composite keys are stored under
        /// their own key names, and item is ignored.
        /// </summary>
        internal void AddProcessedTablePrimaryKeysValuesInternal(Dictionary<string, object> values, 
			Dictionary<string, ForeignKeyDefinition> fieldsMapping, List<WritableTuplet<string, object>> listvalue, string item)
		{
			if (listvalue.Count == 1)
			{
				ValuesAdd(values, item, listvalue[0].Item2);
			}
			else
			{
				foreach (WritableTuplet<string, object> primaryKeyValue in listvalue)
				{
					ValuesAdd(values, primaryKeyValue.Item1, primaryKeyValue.Item2);
				}
			}
		}

        /// <summary>
        /// Stores an enum as an integer. The member's XmlEnumAttribute name is parsed as an int, so
        /// a member marked [XmlEnum("3")] stores 3. If that throws for any reason (no attribute, a
        /// non-numeric name), the value is unboxed as int instead.
        /// </summary>
        internal void AddPropertyEnumValue(object sourceObject, Dictionary<string, object> values, 
			string fieldName, object value)
		{
			object enumToInt;
			try
			{
				enumToInt = value;
				enumToInt = Convert.ToInt32 (((XmlEnumAttribute[]) value.GetType ().GetField (value.ToString ()).GetCustomAttributes (typeof (XmlEnumAttribute), false))[0].Name);
			}
			catch
			{
				enumToInt = null;
			}
			if (enumToInt == null)
			{
				enumToInt = (int) value;
			}
			ValuesAdd(values, fieldName, enumToInt);
		}

        internal void AddPropertyValue(object sourceObject, Dictionary<string, object> values, string fieldName,
            object value)
		{
			ValuesAdd(values, fieldName, value);
		}

        /// <summary>
        /// Chooses by the type's Name. The listed simple types are stored unchanged, a DBNull type
        /// stores DBNull.Value, and enums go through AddPropertyEnumValue. Any other type throws
        /// when the value is non-null and adds nothing when it is null. Nullable value types have a
        /// different Name ("Nullable`1") and so go to the default branch.
        /// </summary>
        internal void AddSimpleValue(object sourceObject, Dictionary<string, object> values, string fieldName, 
			Type propertyType, object value)
		{
			var thisTypeName = propertyType.Name;
			switch (thisTypeName)
			{
				case "DBNull":
					ValuesAdd(values, fieldName, DBNull.Value);
					break;
				case "DateTime":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "String":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Single":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Double":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Boolean":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Decimal":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Byte":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Int16":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Int32":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				case "Int64":
					AddPropertyValue (sourceObject, values, fieldName, value);
					break;
				default:
					if (propertyType.IsSubclassOf (typeof (Enum)))
					{
						AddPropertyEnumValue (sourceObject, values, fieldName, value);
					}
					else if (value != null)
					{
						// The text tells the caller that no table exists for this type, and it
						// adds the owner's ErrorDetails.
						string message = "Missing Table:\n" + value.GetType () + "\nCustom Error Details:\n" + MergeTableFromObjectField.ErrorDetails;
						throw new ExceptionThrower().CreateException(message);
					}
					break;
			}
		}

        /// <summary>
        /// Stores each element of a collection together with one link row. value must implement
        /// IEnumerable, or an empty list is returned. For each element, the entries of
        /// manyToManyValues are copied into one dictionary. The element is then saved recursively,
        /// its primary key values are added under the link type's foreign key columns, and the same
        /// dictionary is saved for the element's type and then for the link type.
        /// </summary>
        internal List<object> ProcessManyToMany(Dictionary<string, object> manyToManyValues, 
			Dictionary<string, ForeignKeyDefinition> fieldsMappings, object value, Type manyToManyType, 
			bool doCreateTables)
		{
			List<object> returnValue = new List<object>();
			Dictionary<string, object> externalModelValues = new Dictionary<string, object>();

			if (value.GetType().GetInterface("IEnumerable") != null)
			{
				foreach (object element in ((IEnumerable)value))
				{
					externalModelValues.Clear();
					foreach (string property in manyToManyValues.Keys)
					{
						// The entries hold WritableTuplet<string, object> objects, as
						// DoWorkWithManyToManyValues stores them, and only their Item2 value is
						// copied.
						externalModelValues.Add(DataBase.Instance.ConvertNamesToUpperCase ? property.ToUpper() : property,
                            ((WritableTuplet<string, object>) manyToManyValues[property]).Item2);
					}
					List<WritableTuplet<string, object>> primaryKeysValues = ProcessTableGivenNamesInternal(element, null, 
						doCreateTables);
					AddProcessedTablePrimaryKeysValues(TablesMappingsField, externalModelValues, fieldsMappings, null, 
						primaryKeysValues);

					string tableName;
					SaveToDatabase(element.GetType(), externalModelValues, null, out tableName);
					returnValue.Add(element);

					SaveToDatabase(manyToManyType, externalModelValues, null, out tableName);
				}
			}
			return returnValue;
		}

        /// <summary>
        /// Saves one object and returns its primary key values, upper-cased when names are
        /// converted. The mappings are built first if they are empty or a mapped table is missing,
        /// and a null object then returns an empty list. Member values are gathered and missing
        /// keys filled, and the row is saved. Array items and many-to-many links are saved only
        /// after that, because they need the parent's key values, which are in values by then.
        /// </summary>
        internal List<WritableTuplet<string, object>> ProcessTableGivenNamesInternal(object sourceObject, 
			Type sourceType, bool doCreateTables)
		{
			if (sourceType == null)
			{
				sourceType = sourceObject != null ? sourceObject.GetType () : typeof (object);
			}
			string sourceTypeName = sourceType.Name;
			Dictionary<string, object> values = new Dictionary<string, object> ();
			Dictionary<object, ForeignKeyDefinition> manyToMany = new Dictionary<object, ForeignKeyDefinition> ();

			bool needCreateTablesMappingAgain = false;
			if (!CheckDone)
			{
				foreach(string key in TablesMappingsField.Keys)
				{
					if(!SchemaUtility.Instance.CheckTableExistance(TablesMappingsField[key].TableName))
					{
						needCreateTablesMappingAgain = true;
						break;
					}
				}
				CheckDone = true;
			}
			// Runs on the first use, when there are no mappings yet, and when the one-time check
			// found a missing table.
			if (needCreateTablesMappingAgain || TablesMappingsField.Count == 0)
			{
				BuildStatementsForDatabase(sourceType, doCreateTables);
			}
			if (sourceObject == null)
			{
				return new List<WritableTuplet<string, object>> ();
			}
			string tableName = TablesMappingsField.ContainsKey(sourceTypeName) ?
                TablesMappingsField[sourceTypeName].TableName : 
				new SearcherUtility().
                GetMappedTableName(TablesMappingsField, MergeTableFromObjectField.TableNames, sourceTypeName);
			string[] fieldNames;
			string[] primaryKeys;
			Type[] fieldTypes;
			int[] columnSizes;
			string[] uniqueKeys;
			bool[] nullable;
			bool[] auto;
			// Only the key column names, field names and types are used here, to fill missing
			// keys. The other outputs are ignored.
			SchemaUtility.Instance.GetSchema(tableName, out fieldNames, out fieldTypes, out primaryKeys,
				out columnSizes, out uniqueKeys, out nullable, out auto);
			string item = ProcessValue (sourceObject, sourceType, values, manyToMany, tableName,
				out _, out _, out _, out _, out _);
			// item is the table name that ProcessValue returns, which may have been resolved while
			// mapping members. The returned indexes mark key columns that got generated values.
			List <int> primaryKeyInserted = CompletePrimaryKeyValues (item, fieldTypes, primaryKeys, fieldNames, values);

			SaveToDatabase(sourceObject.GetType(), values, primaryKeyInserted, out _);

			ProcessArrayProperties(fieldTypes, values, sourceTypeName);

			List<WritableTuplet<string, object>> returnValue=new List<WritableTuplet<string, object>>();
			// Each key must have a value in values by this point. Otherwise the indexer throws
			// KeyNotFoundException.
			foreach (string primaryKey in primaryKeys)
			{
				returnValue.Add (DataBase.Instance.ConvertNamesToUpperCase ? 
					WritableTuplet<string, object>.Create(primaryKey.ToUpper(), values[primaryKey.ToUpper()]) : 
					WritableTuplet<string, object>.Create(primaryKey, values[primaryKey]));
			}

			DoWorkWithManyToManyValues(doCreateTables, returnValue, manyToMany);

			return returnValue;
		}

		/// <summary>
		/// Inserts or updates one row and returns its primary key values. If the save affects no
		/// row it returns null. values supplies the column values and the key filter, and
		/// primaryKeyInserted marks key columns with generated values. The key values are read back
		/// from the row after the save, so they reflect what was stored.
		/// </summary>
		internal WritableTuplet<string, object>[] SaveToDatabase(Type sourceType,
			Dictionary<string, object> values, List<int> primaryKeyInserted,
			out string tableName)
		{
			string sourceTypeName = sourceType.Name;
			tableName = TablesMappingsField.ContainsKey(sourceTypeName) ? 
				TablesMappingsField[sourceTypeName].TableName : 
				new SearcherUtility().GetMappedTableName (
					TablesMappingsField, MergeTableFromObjectField.TableNames, sourceTypeName);

			InformSaving (values, tableName);

			// do save
			string[] fieldNames;
			string[] primaryKeys;
			int[] columnSizes;
			Type[] fieldTypes;
			string[] uniqueKeys;
			bool[] nullable;
			bool[] auto;
			List<object> primaryKeysValues;
			SchemaUtility.Instance.GetSchema(tableName, out fieldNames, out fieldTypes, out primaryKeys,
				out columnSizes, out uniqueKeys, out nullable, out auto);
			// String columns too small for their values are widened before the row is written, so
			// the assignment into the DataTable does not exceed the column length.
			EnsureFieldSize (values, columnSizes, tableName, fieldNames);
			string strSqlSelect = BuildSelectToReadFromDb (values, primaryKeyInserted, primaryKeys, tableName, fieldNames, 
				sourceTypeName, out primaryKeysValues);
			DataSet sqlDataSet = DataSetUtility.Instance.GetDataSet (strSqlSelect, primaryKeysValues.ToArray ());

			sqlDataSet.Tables[0].TableName = tableName;

			// A new row is created detached and only added after editing. While the table is
			// empty, EditRowValues writes generated key values into it instead of protecting them.
			DataRow dataRow = sqlDataSet.Tables[0].Rows.Count == 0 ? sqlDataSet.Tables[0].NewRow () : sqlDataSet.Tables[0].Rows[0];
			dataRow.BeginEdit ();

			EditRowValues (values, primaryKeyInserted, sqlDataSet, fieldNames, dataRow, tableName);

			dataRow.EndEdit ();
			if (sqlDataSet.Tables[0].Rows.Count == 0)
			{
				sqlDataSet.Tables[0].Rows.Add (dataRow);
			}

			// A return of 0 from SaveDataTable means nothing was saved; DoResolveConflicts is
			// passed through to SaveDataTable.
			if (SaveUtility.Instance.SaveDataTable (sqlDataSet.Tables[0], tableName, DataBase.Instance.DoResolveConflicts) == 0)
			{
				return null;
			}
			return PreparePrimaryKeyValues (dataRow, primaryKeys).ToArray ();
		}

		/// <summary>
		/// The first value written under a name wins, and later adds of the same name are ignored.
		/// With upper-casing on, ("Name", "a") followed by ("NAME", "b") leaves only NAME = "a".
		/// </summary>
		internal void ValuesAdd (Dictionary<string, object> values, string name, object value)
		{
			if (DataBase.Instance.ConvertNamesToUpperCase && ! values.ContainsKey (name.ToUpper ()))
			{
				values.Add (name.ToUpper (), value);
			}
			if (!DataBase.Instance.ConvertNamesToUpperCase && ! values.ContainsKey (name))
			{
				values.Add (name, value);
			}
		}

		/// <summary>
		/// Adds a plain value only for members not already handled as foreign keys. When typeName
		/// is a mapped type, the member is skipped if its own type name differs from typeName, as
		/// for a collection of that type. Otherwise the mapping's source type is used for the type
		/// switch in AddSimpleValue.
		/// </summary>
		private void AddSimpleValueIfInserted (object sourceObject, Dictionary<string, object> values, Type type, object value, 
			string fieldName, bool flagInserted, string typeName)
		{
			if (!flagInserted)
			{
				var thisTypeName = typeName;
				bool skip = false;
				foreach (string key in TablesMappingsField.Keys)
				{
					if (key == thisTypeName)
					{
						if (type.Name != thisTypeName)
						{
							skip = true;
						}
						type = TablesMappingsField[key].SourceType;
                        break;
					}
				}
				if (skip)
				{
					return;
				}
				AddSimpleValue (sourceObject, values, fieldName, type, value);
			}
		}

		/// <summary>
		/// Builds the SELECT that finds the row to update. The column list holds the mapped
		/// non-array columns. Without generated keys the filter is on the primary keys, with values
		/// in key order. With generated keys it is on every other value whose name is a table
		/// column, so the row is found by its content. primaryKeysValues receives the parameters in
		/// filter order.
		/// </summary>
		private string BuildSelectToReadFromDb (Dictionary<string, object> values, List<int> primaryKeyInserted, string[] primaryKeys, string tableName, 
			string[] fieldNames, string sourceTypeName, out List<object> primaryKeysValues)
		{
			string returnValue = null;
			List<string> primaryKeyFieldNames;
			int lastIndex;
			primaryKeyFieldNames = new List<string> ();
			for (int i = 0; i < TablesMappingsField[sourceTypeName].PropertyTableFields.Count; i++)
			{
				Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> arrayProperties
					= TablesMappingsField[sourceTypeName].ArrayProperties;
				if (arrayProperties.Count <= 0 || 
					(!CheckIfPropertyIsArrayType (arrayProperties, TablesMappingsField[sourceTypeName].PropertyTableFields[i].Item1)))
				{
                    primaryKeyFieldNames.Add(TablesMappingsField[sourceTypeName].PropertyTableFields[i].Item2);
				}
			}

			if (primaryKeyInserted == null || primaryKeyInserted.Count <= 0)
			{
				returnValue = new CreateStatementHelper().CreateSelectStatement(tableName,
					primaryKeyFieldNames.ToArray(), primaryKeys, null);
				lastIndex = primaryKeys.Length;
			}
			else
			{
				// lastIndex is set here as well, but only the branch without generated keys reads
				// it.
				lastIndex = fieldNames.Length - primaryKeyInserted.Count;
			}

			primaryKeysValues = new List<object>();
			if (primaryKeyInserted == null || primaryKeyInserted.Count == 0)
			{
				for (int i = 0; i < lastIndex; i++)
				{
					primaryKeysValues.Add(DataBase.Instance.ConvertNamesToUpperCase ?
						values[primaryKeys[i].ToUpper()] : values[primaryKeys[i]]);
				}
			}
			else
			{
				// Names and values are added in the same pass over the dictionary, so the filter
				// columns and the parameters keep matching positions.
				List<string> remainingFieldNames = new List<string>();

				foreach (string item in values.Keys)
				{
					// Get all values that don't refer to primary keys inserted
					// to complete the remaining parameters
					bool skip = false;
					foreach (int index in primaryKeyInserted)
					{
						if (item == fieldNames[index] ||
						    (DataBase.Instance.ConvertNamesToUpperCase && item == fieldNames[index].ToUpper()))
						{
							skip = true;
						}
					}
					if (!skip)
					{
						bool inFieldNames = false;
						foreach (var aux in fieldNames)
						{
							if (aux == item || 
							    (DataBase.Instance.ConvertNamesToUpperCase && aux.ToUpper() == item))
							{
								inFieldNames = true;
								break;
							}
						}
						if (inFieldNames)
						{
							remainingFieldNames.Add(item);
							primaryKeysValues.Add(values[item]);
						}
					}
				}

				returnValue = new CreateStatementHelper().CreateSelectStatement(tableName,
					primaryKeyFieldNames.ToArray(), remainingFieldNames.ToArray(), null);
			}

			new DateTimeUtility().ArrangeDateTimeValue(primaryKeysValues);

			// With no filter column the statement ends in " WHERE ". "0=1" makes it valid and
			// returns no rows, so a new row is inserted.
			if (returnValue != null && returnValue.EndsWith(" WHERE "))
			{
				returnValue += "0=1";
			}

			return returnValue;
		}

		/// <summary>
		/// Fills key columns that values lacks. First it looks for an existing row with the same
		/// column values; if one is found, its keys are copied and the outer loop stops. Otherwise
		/// the column's index is recorded as generated, and the value is NextValueUtility's
		/// successor of the column's current maximum. A key column not among fieldNames raises an
		/// exception.
		/// </summary>
		private List<int> CompletePrimaryKeyValues (string tableName, Type[] fieldTypes, string[] primaryKeys, 
			string[] fieldNames, Dictionary<string, object> values)
		{
			List<int> primaryKeyInserted = new List<int> ();
			for (int i = 0; i < primaryKeys.Length; i++)
			{
				bool skip = false;
				foreach (string item in values.Keys)
				{
					if (item == primaryKeys[i] || 
						(DataBase.Instance.ConvertNamesToUpperCase && item.ToUpper () == primaryKeys[i].ToUpper ()))
					{
						skip = true;
						break;
					}
				}
				if (!skip)
				{
					// Only entries whose names are table columns are used as search criteria.
					Dictionary<string, object> currentValues = new Dictionary<string, object> ();

					foreach (string fieldName in fieldNames)
					{
						if (DataBase.Instance.ConvertNamesToUpperCase && values.ContainsKey (fieldName.ToUpper ()))
						{
							currentValues.Add (fieldName.ToUpper (), values[fieldName.ToUpper ()]);
						}
						else if (values.ContainsKey (fieldName))
						{
							currentValues.Add (fieldName, values[fieldName]);
						}
					}

					List<object[]> pkValues = new ValueSearcherUtility().
						FindFieldValuesByOtherValues (primaryKeys, tableName, currentValues);
					if (pkValues.Count > 0)
					{
						// The values of the first matching row are paired by position with
						// primaryKeys.
						for (int j = 0; j < pkValues[0].Length; j++)
						{
							ValuesAdd (values, primaryKeys[j], pkValues[0][j]);
						}
						// One matching row supplies all keys, so no later key column is generated.
						break;
					}

					bool primaryKeyInsertedFieldsFound = false;
					for (int k = 0; k < fieldNames.Length; k++)
					{
						if (fieldNames[k] == primaryKeys[i])
						{
							primaryKeyInsertedFieldsFound = true;
							primaryKeyInserted.Add (k);
							break;
						}
					}
					// create primaryKeyValue
					object validColumnValue = new ValueSearcherUtility().GetMaxValue (tableName, primaryKeys[i], 
						fieldTypes[Array.IndexOf (fieldNames, primaryKeys[i])]);
					int index = 0;
					for (; index < fieldNames.Length; index++)
					{
						if (fieldNames[index] == primaryKeys[i])
						{
							break;
						}
					}
					validColumnValue = new NextValueUtility().GetNextValue(validColumnValue,
						fieldTypes[index].Name);
					ValuesAdd(values, DataBase.Instance.ConvertNamesToUpperCase ? 
						primaryKeys[i].ToUpper() : primaryKeys[i], validColumnValue);
					if (!primaryKeyInsertedFieldsFound)
					{
						throw new ExceptionThrower().CreateException("Unable to Generate value for field " + primaryKeys[i] + "!");
					}
				}
			}
			return primaryKeyInserted;
		}

		/// <summary>
		/// Gives text such as: Saving Table "T" with values: A (1), B (NULL). A null or DBNull
		/// value is written as NULL.
		/// </summary>
		private string ConstructMessage (string tableName, Dictionary<string, object> values)
		{
			string message = "Saving Table \"" + 
				(DataBase.Instance.ConvertNamesToUpperCase ? 
				tableName.ToUpper ()  : 
				tableName) + "\" with values: ";
			foreach (string value in values.Keys)
			{
				if (!message.EndsWith (": "))
				{
					message += ", ";
				}
				message += value + " (" + ((values[value] == null || values[value] == DBNull.Value) ? "NULL" : values[value].ToString ()) + ")";
			}
			return message;
		}

		/// <summary>
		/// Stores the many-to-many collections found while saving the parent. For each collection,
		/// the parent key whose name matches the foreign key's SourcePropertyName is located,
		/// case-insensitively when names are upper-cased. That key is passed to ProcessManyToMany
		/// under TargetTableTypePropertyName. If no key matches, i equals the count and the list
		/// indexer throws.
		/// </summary>
		private void DoWorkWithManyToManyValues (bool doCreateTables, List<WritableTuplet<string, object>> returnValue, 
			Dictionary<object, ForeignKeyDefinition> manyToMany)
		{
			Dictionary<string, object> externalModelValues = new Dictionary<string, object> ();
			foreach (object key in manyToMany.Keys)
			{
				int i = 0;
				for (; i < returnValue.Count; i++)
				{
					if (DataBase.Instance.ConvertNamesToUpperCase)
					{
						if (returnValue[i].Item1.ToUpper() == manyToMany[key].SourcePropertyName.ToUpper())
						{
							break;							
						}
					}
					else if (returnValue[i].Item1 == manyToMany[key].SourcePropertyName)
					{
						break;
					}
				}
				externalModelValues.Clear();
				// The whole tuplet is stored, not its value, because ProcessManyToMany casts each
				// entry and reads Item2.
				externalModelValues.Add(manyToMany[key].TargetTableTypePropertyName, returnValue[i]);
				ProcessManyToMany(externalModelValues, TablesMappingsField[manyToMany[key].ManyToManyType.Name].ForeignKeys, key, 
					manyToMany[key].ManyToManyType, doCreateTables);
			}
		}

		/// <summary>
		/// Copies values into dataRow for keys that are columns of its table. The nth key is
		/// reached by advancing a new enumerator n+1 times, so the loop costs grow with the square
		/// of the key count. When an existing row was loaded, generated key columns are not
		/// overwritten; the row's stored key is copied back into values instead, so the caller
		/// returns the existing row's keys.
		/// </summary>
		private void EditRowValues (Dictionary<string, object> values, List<int> primaryKeyInserted, DataSet dataSet, 
			string[] fieldNames, DataRow dataRow, string tableName)
		{
			for (int index = 0; index < values.Keys.Count; index++)
			{
				string key = null;
				IEnumerator keyEnumerator = values.Keys.GetEnumerator ();
				for (int j = 0; j <= index; j++)
				{
					keyEnumerator.MoveNext ();
					key = (string) keyEnumerator.Current;
				}
				new DateTimeUtility().ArrangeDateTimeValue (values, key);

				bool keyIsPrimaryKeyInserted = false;

				if (primaryKeyInserted != null && primaryKeyInserted.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
				{
					foreach (int fieldIndex in primaryKeyInserted)
					{
						if (key != null && 
							(key == fieldNames[fieldIndex] || (DataBase.Instance.ConvertNamesToUpperCase && key.ToUpper () == fieldNames[fieldIndex].ToUpper ())))
						{
							keyIsPrimaryKeyInserted = true;
							break;
						}
					}
				}

				if (key != null && (! keyIsPrimaryKeyInserted && dataRow.Table.Columns.Contains (key)))
				{
					// Only non-null values are checked against the column's MaxLength.
					if (values.ContainsKey (key) && values[key] != null && values[key] != DBNull.Value)
					{
						if (dataRow.Table.Columns[key].MaxLength >= 0 && ((dataRow.Table.Columns[key].DataType == typeof (string) && DbConvert.Instance.ToString (values[key]).Length > dataRow.Table.Columns[key].MaxLength) || 
							(dataRow.Table.Columns[key].DataType == typeof (byte[]) && ((byte[]) values[key]).Length > dataRow.Table.Columns[key].MaxLength)))
						{
							// Widens the DataTable column before the value is assigned, because
							// setting a string longer than MaxLength on a DataRow throws. A
							// MaxLength of -1 sets no limit. The matching ALTER statement is only
							// appended to the buffer.
							string alterStatement = EnsureFieldSize (values, tableName, dataRow, key);
							SqlBufferField.Append (alterStatement);
						}
					}
					// When the value is null or DBNull but the row still reads a non-null value
					// afterwards, a DELETE filtered on that column's original value is run at
					// once.
					object origValue = dataRow[key];
					dataRow[key] = values[key];
					if (values[key] == null || values[key] == DBNull.Value)
					{
						if (dataRow[key] != DBNull.Value)
						{
							string deleteStatement = "delete from " + tableName + " where " + key + " = {0}";
							SetUtility.Instance.SetData (deleteStatement, origValue);
						}
					}
				}
				if (keyIsPrimaryKeyInserted && key != null)
				{
					if (!values.ContainsKey(key))
					{
						values.Add(key, dataRow[key]);    
					}
					else
					{
						values[key] = dataRow[key];
					}
				}
			}
		}

		/// <summary>
		/// Grows the DataTable column by one step above its current MaxLength: a MaxLength of 50
		/// with step 25 gives (50/25+1)*25 = 75. The step does not depend on the value's length.
		/// The ALTER statement is returned to the caller, not run.
		/// </summary>
		private string EnsureFieldSize (Dictionary<string, object> values, string tableName, DataRow dataRow, string key)
		{
			dataRow.Table.Columns[key].MaxLength = ((dataRow.Table.Columns[key].MaxLength / StringSizeProperty) + 1) * StringSizeProperty;
			int columnSize = dataRow.Table.Columns[key].MaxLength;
			string columnName = key;
			Type columnType = values[key] != null && values[key] != DBNull.Value ? values[key].GetType () : typeof (string);
			return SetUtility.Instance.AlterColumnSize (tableName, columnName, columnType, columnSize);
		}

		/// <summary>
		/// columnSizes must line up with fieldNames, and keys are matched by exact name. Only
		/// strings longer than their column are handled, and the new size is the next step above
		/// the string's length.
		/// </summary>
		private void EnsureFieldSize (Dictionary<string, object> values, int[] columnSizes, string tableName, string[] fieldNames)
		{
			for (int i = 0; i < fieldNames.Length; i++)
			{
				if (values.ContainsKey (fieldNames[i]))
				{
					object value = values[fieldNames[i]];
					if (value != null && value is string && ((string) value).Length > columnSizes[i])
					{
						int columnSize = (((string) value).Length / StringSizeProperty + 1) * StringSizeProperty;
						string alterStatement = SetUtility.Instance.AlterColumnSize (tableName, fieldNames[i], typeof (string), columnSize);
						// Run at once, the ALTER also drops the cached schema, so the next value
						// is compared with the grown size.
						if (CreateImmediatlyField)
						{
							SetUtility.Instance.SetData (alterStatement);
							SchemaUtility.Instance.Clear ();
						}
						else
							SqlBufferField.Append (alterStatement);
					}
				}
			}
		}

		/// <summary>
		/// Hands ConstructMessage to RaiseInfoMessage as a delegate, together with the event
		/// handler, so the message text comes from ConstructMessage.
		/// </summary>
		private void InformSaving (Dictionary<string, object> values, string tableName)
		{
			MergeTableFromObject.InfoMessageEventHandler local = InfoMessage;
			ConstructMessageDelegate createMessage = ConstructMessage;
			new MergeTableFromObjectUtility ().RaiseInfoMessage (local, this, createMessage, tableName, values);
		}

		/// <summary>
		/// Reads each key from the row under its schema name and returns it under the upper-cased
		/// name when names are converted, matching the keys used in values.
		/// </summary>
		private List<WritableTuplet<string, object>> PreparePrimaryKeyValues (DataRow dataRow, string[] primaryKeys)
		{
			List<WritableTuplet<string, object>> returnValue = new List<WritableTuplet<string, object>> ();
			foreach (string primaryKey in primaryKeys)
			{
				returnValue.Add (DataBase.Instance.ConvertNamesToUpperCase ? WritableTuplet<string, object>.
					Create(primaryKey.ToUpper(), dataRow[primaryKey]) : WritableTuplet<string, object>.
                    Create(primaryKey, dataRow[primaryKey]));

			}
			return returnValue;
		}

		/// <summary>
		/// Saves the items gathered for the array properties of sourceTypeName. Each pending item
		/// gets the parent's key value in column 1 of the element mapping, gets its own key filled
		/// or generated, and is saved as a row of the element table. Item3 is set to null
		/// afterwards, so the same items are not saved again by a later call.
		/// </summary>
		private void ProcessArrayProperties (Type[] fieldTypes, Dictionary<string, object> values, string sourceTypeName)
		{
			Dictionary<string, WritableTuplet<string, TableMapping, List<Dictionary<string, object>>>> thisPropertyArrayProperties
				= MergeTableFromObjectField.TableMappings[sourceTypeName].ArrayProperties;
			foreach (string key in thisPropertyArrayProperties.Keys)
			{
				if (thisPropertyArrayProperties[key].Item3 != null)
				{
					// The array types are read from the owner's internal instance, not from this
					// object's field.
					List<Type> arrayTypes = MergeTableFromObjectField.MergeTableFromObjectInternalField.ArrayTypesField;
					Type elementType = null;
					for (int i = 0; i < arrayTypes.Count; i++)
					{
						if (arrayTypes[i].Name == new MergeTableFromObjectUtility().GetListTypeName(key))
						{
							elementType = arrayTypes[i];
							break;
						}
					}

					if (elementType != null)
					{
						string typeName = new MergeTableFromObjectUtility().GetListTypeName(elementType);

						TableMapping tableMap = MergeTableFromObjectField.TableMappings[typeName];
						string tableName = tableMap.TableName;
						string pkFieldName = tableMap.FindFieldNameByPropertyName(tableMap.PrimaryKeyPropertyName);
						string[] primaryKeys = new string[] {pkFieldName};
						string[] fieldNames = SchemaUtility.Instance.Metadata[tableName].FieldNames;

						for (int i = 0; i < thisPropertyArrayProperties[key].Item3.Count; i++)
						{
							Dictionary<string, object> currentValues = thisPropertyArrayProperties[key].Item3[i];
							string sourceTableTypeName = MergeTableFromObjectField.TableMappings[sourceTypeName].FindFieldNameByPropertyName(
								MergeTableFromObjectField.TableMappings[sourceTypeName].PrimaryKeyPropertyName);
							object sourceTableTypeValue;
							// With upper-casing on, the parent key is read under its upper-case
							// name, and the key names are upper-cased to match the keys
							// CompletePrimaryKeyValues will find.
							if (DataBase.Instance.ConvertNamesToUpperCase && ! values.ContainsKey(sourceTableTypeName))
							{
								sourceTableTypeValue = values[sourceTableTypeName.ToUpper()];
								for (int j = 0; j < primaryKeys.Length; j++)
								{
									primaryKeys[j] = primaryKeys[j].ToUpper();
								}
							}
							else
							{
								sourceTableTypeValue = values[sourceTableTypeName];    
							}

							currentValues.Add(
                                DataBase.Instance.ConvertNamesToUpperCase ?
                                    tableMap.PropertyTableFields[1].Item2.ToUpper() :
                                    tableMap.PropertyTableFields[1].Item2,
                                sourceTableTypeValue);
							List <int> primaryKeyInserted = 
								CompletePrimaryKeyValues (tableName, SchemaUtility.Instance.Metadata[tableName].FieldTypes.ToArray (), primaryKeys, fieldNames, 
								currentValues);
							SaveToDatabase (elementType, currentValues, primaryKeyInserted, out tableName);
						}

						thisPropertyArrayProperties[key].Item3 = null;
					}
				}
			}
		}

		/// <summary>
		/// Gathers the member values of sourceObject into values, member by member, updating the
		/// mappings as it goes. Foreign keys and collections are handled in
		/// ProcessValueGivenAttributes. The out parameters keep the data of the last member
		/// processed, and the returned table name may have been resolved during mapping.
		/// </summary>
		private string ProcessValue (object sourceObject, Type sourceType, Dictionary<string, object> values, 
			Dictionary<object, ForeignKeyDefinition> manyToMany, string tableName, out string propertyOrFieldName, out Type propertyOrFieldType, 
			out object value, out string tableFieldName, out int tableFieldSize)
		{
			List<Dictionary<string, object>> insertedItems;
			string sourceTypeName = sourceType.Name;

            propertyOrFieldName = null;
            propertyOrFieldType = null;
            tableFieldName = null;
            tableFieldSize = -1;
            value = null;

			int properties;
			if (UsePropertiesField)
			{
				PropertyInfo[] targetProperties = ReflectionHelper.Instance.GetAllProperties (sourceType, true, false, false, false);
				properties = targetProperties.Length;
				for (int p = 0; p < properties; p++)
				{
					// Write-only properties have no getter to read a value from and are skipped.
					if (targetProperties[p].GetGetMethod() == null)
					{
						continue;
					}
					propertyOrFieldName = targetProperties[p].Name;
					propertyOrFieldType = targetProperties[p].PropertyType;
                    value = targetProperties[p].GetValue(sourceObject);
                    MemberInfo property = targetProperties[p];
                    CompletePropertyFieldToTableFieldMapping(sourceType, ref tableName, propertyOrFieldType, ref propertyOrFieldName,
                        property, out tableFieldSize, out object[] atrs);

					tableFieldName = TablesMappingsField[sourceTypeName].FindFieldNameByPropertyName(propertyOrFieldName, false);
					// A member stored as a foreign key has no column of its own. It uses the
					// column of the foreign key's SourcePropertyName.
					if ((tableFieldName == null) && TablesMappingsField[sourceTypeName].ForeignKeys.ContainsKey(propertyOrFieldName))
					{
						tableFieldName = TablesMappingsField[sourceTypeName].FindFieldNameByPropertyName(
							TablesMappingsField[sourceTypeName].ForeignKeys[propertyOrFieldName].SourcePropertyName);
					}


					string previousFieldName = tableFieldName;
					tableFieldName = ProcessValueGivenAttributes(sourceObject, sourceTypeName, values, manyToMany,
						propertyOrFieldType, value, tableFieldName, atrs, out insertedItems);

					// Following code to write on base class the array elements childs are stored on database"
					if (insertedItems != null)
					{
						// The column name from before attribute processing is mapped back to the
						// property name, which identifies the array-property entry.
						string array = MergeTableFromObjectField.TableMappings[sourceTypeName].FindPropertyNameByFieldName(previousFieldName);
						foreach (WritableTuplet<string, TableMapping, List<Dictionary<string, object>>> tuplet in
							MergeTableFromObjectField.TableMappings[new MergeTableFromObjectUtility().
																		   GetListTypeName(sourceTypeName)].ArrayProperties.Values)
						{
							if (tuplet.Item1 == array)
							{
								tuplet.Item3 = insertedItems;
							}
						}
					}
				}
			}
			else
			{
				FieldInfo[] targetFields = ReflectionHelper.Instance.GetAllFields (sourceType, true, false, false, false);
				properties = targetFields.Length;
				for (int p = 0; p < properties; p++)
				{
                    propertyOrFieldName = targetFields[p].Name;
                    propertyOrFieldType = targetFields[p].FieldType;
                    value = targetFields[p].GetValue(sourceObject);
                    MemberInfo field = targetFields[p];
                    CompletePropertyFieldToTableFieldMapping(sourceType, ref tableName, propertyOrFieldType, ref propertyOrFieldName,
                        field, out tableFieldSize, out object[] attributes);

                    // In field mode the column name starts as the member name, and no foreign key
                    // lookup is done.
                    tableFieldName = propertyOrFieldName;
					// Following code to handle FieldName attributes
					tableFieldName = ProcessValueGivenAttributes(sourceObject, sourceTypeName, values, manyToMany,
						propertyOrFieldType, value, tableFieldName, attributes, out insertedItems);
				}
			}

			return tableName;
		}

		/// <summary>
		/// Handles one member by its type name. If the source mapping has a matching foreign key,
		/// fieldName becomes the referenced column and flagInserted is set, even for a null value,
		/// so no plain value is added later. Many-to-many values are mapped and queued in
		/// manyToMany. Other references are saved recursively and their keys written into values.
		/// Members that are not foreign keys only have fieldName translated.
		/// </summary>
		private void ProcessValue (string sourceTypeName, Dictionary<string, object> values, 
			Dictionary<object, ForeignKeyDefinition> manyToMany, string propertyOrFieldTypeName, 
			object value, ref string fieldName, out bool flagInserted)
		{
			flagInserted = false;
			if (TablesMappingsField.ContainsKey (sourceTypeName))
			{
				Dictionary<string, ForeignKeyDefinition> foreignKeys = TablesMappingsField[sourceTypeName].ForeignKeys;
				string foundKey = new MergeTableFromObjectUtility().FindItem(propertyOrFieldTypeName, foreignKeys, false);
				if (foundKey != null)
				{
					string sourceTypeFoundKey = foreignKeys[foundKey].TargetTableType.Name;
					fieldName = TablesMappingsField[sourceTypeFoundKey].FindFieldNameByPropertyName(foreignKeys[foundKey].SourcePropertyName);
					if ((foreignKeys[foundKey].TargetTableType != null) && value != null)
					{
						if (foreignKeys[foundKey].ManyToManyType != null)
						{
							Type manyToManyType = foreignKeys[foundKey].ManyToManyType;
							// The link type's mappings are initialized here, so its table and keys
							// exist before DoWorkWithManyToManyValues saves link rows.
							Type newManyToManyType = new MergeTableFromObjectUtility().CheckIfTypeProcessed
                                (TablesMappingsField, manyToManyType);

							List<Type> arrayTypes;
							string primaryKeyField;
							new TablesMappingsInitializer().InitializeTablesMappings(
								newManyToManyType, out primaryKeyField, true, UsePrefixField, TablesMappingsField, _tables, InfoMessage, 
								this, ref _tablesToCreate, UsePropertiesField, out arrayTypes);
							if (arrayTypes != null)
							{
								ArrayTypesField.AddRange(arrayTypes);
							}

							manyToMany.Add (value, foreignKeys[foundKey]);
						}
						else
						{
							// The referenced object is saved before the parent row, so its key
							// values exist to be put in the parent's foreign key column.
							List<WritableTuplet<string, object>> primaryKeysValues = 
								MergeTableFromObjectField.ProcessTableGivenNames (value, value.GetType (), true);
							AddProcessedTablePrimaryKeysValues (TablesMappingsField, values, foreignKeys, 
								TablesMappingsField[sourceTypeFoundKey].FindFieldNameByPropertyName (foreignKeys[foundKey].SourcePropertyName), 
								primaryKeysValues);
						}
					}
					flagInserted = true;
				}
				else
				{
					// A member that is no foreign key gets its field name from the mapping.
					if (TablesMappingsField[sourceTypeName].FindIndexByPropertyName (fieldName, false) >= 0)
					{
						fieldName = TablesMappingsField[sourceTypeName].FindFieldNameByPropertyName (fieldName);
					}
				}
			}
		}

		/// <summary>
		/// Adds the value of one member and returns its final column name. A first attribute, when
		/// present, is cast to FieldNameAttribute and its FieldName replaces the name. A
		/// collection, recognised when GetListTypeName gives a different name than the type's own,
		/// yields one dictionary per non-null element holding the element's key from column 2 of
		/// the list mapping; the dictionaries are returned in insertedItems. Other members go
		/// through ProcessValue and AddSimpleValueIfInserted.
		/// </summary>
		private string ProcessValueGivenAttributes (object sourceObject, string sourceTypeName, Dictionary<string, object> values, 
			Dictionary<object, ForeignKeyDefinition> manyToMany, Type propertyOrFieldType, object value, string fieldName, object[] atrs, 
			out List<Dictionary<string, object>> insertedItems)
		{
			insertedItems = null;
			if (atrs != null && atrs.Length > 0)
			{
				fieldName = ((FieldNameAttribute) atrs[0]).FieldName;
			}
			bool flagInserted;
			string propertyOrFieldTypeName = new MergeTableFromObjectUtility().GetListTypeName(propertyOrFieldType);

			if (propertyOrFieldType.Name != propertyOrFieldTypeName && value != null)
			{
				foreach (object element in ((IEnumerable) value))
				{
					Dictionary<string, object> subValues = new Dictionary<string, object> ();
					if (element != null)
					{
						Type elementTYpe = element.GetType ();
						string typeOfElement = new MergeTableFromObjectUtility().GetListTypeName(elementTYpe);
						string primaryKeyFieldName = 
							TablesMappingsField[propertyOrFieldTypeName].PropertyTableFields[2].Item2;
						// Each element is processed against the list mapping, with no many-to-many
						// collector, into its own subValues dictionary.
						ProcessValue (propertyOrFieldTypeName, subValues, manyToMany: null, propertyOrFieldTypeName: 
						typeOfElement, value: element, fieldName: ref fieldName, flagInserted: out flagInserted);

						if (insertedItems == null)
						{
							insertedItems = new List<Dictionary<string, object>> ();
						}
						object insertedKeyFieldValue;
						// With upper-casing on, the key may be stored under its upper-case name,
						// so the exact name is tried first.
						if (!DataBase.Instance.ConvertNamesToUpperCase || subValues.ContainsKey(primaryKeyFieldName))
						{
							insertedKeyFieldValue = subValues[primaryKeyFieldName];
						}
						else
						{
							insertedKeyFieldValue = subValues[primaryKeyFieldName.ToUpper()];
						}

						Dictionary<string, object> innerList = new Dictionary<string, object>()
						{{ primaryKeyFieldName, insertedKeyFieldValue }};

						insertedItems.Add (innerList);
					}
				}
			}
			else
			{
				ProcessValue (sourceTypeName, values, manyToMany, propertyOrFieldTypeName, value, ref fieldName, out flagInserted);
				AddSimpleValueIfInserted (sourceObject, values, propertyOrFieldType, value, fieldName, flagInserted, propertyOrFieldTypeName);
			}

			return fieldName;
		}

        #endregion Public Methods

        /// <summary>
        /// Built with the private constructor, so it has no owner and no mappings. Members that
        /// read MergeTableFromObjectField or TablesMappingsField need an instance made with the
        /// public constructor.
        /// </summary>
        public static MergeTableFromObjectInternal Instance { get; } = new MergeTableFromObjectInternal();
    }
}
