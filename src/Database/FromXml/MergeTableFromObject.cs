using CoreLibrary.Model.EventArgs;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.DataBaseSchema;
using DataAccessLibrary.Database.FromXml.MergeTableUtility;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Internals.Database.FromXml;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Model.EventArgs.Datadase;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using System.Text;

namespace DataAccessLibrary.Database.FromXml
{
	public class MergeTableFromObject
	{
		/// <summary>
		/// Generic delegate for event TablesCreated
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Additional data for the event</param>
		public delegate void TablesCreatedEventHandler( object sender, MappingsArgs e );

		/// <summary>
		/// Generic delegate for event InfoMessage
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Additional data for the event</param>
		public delegate void InfoMessageEventHandler( object sender, ValueEventArgs< string > e );

		/// <summary>
		/// Generic delegate for event Mapping
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Additional data for the event</param>
		public delegate void MappingEventHandler( object sender, MappingsArgs e );


		internal MergeTableFromObjectInternal MergeTableFromObjectInternalField;
		internal MergeTableFromObjectInternal MergeTableFromObjectInternal
		{
			get
			{
				// Created on first use and wired to forward TablesCreated and InfoMessage; the
				// setter below rewires only TablesCreated, so an instance assigned there does not
				// forward InfoMessage.
				if( MergeTableFromObjectInternalField == null )
				{
					MergeTableFromObjectInternalField = new MergeTableFromObjectInternal( this );
					MergeTableFromObjectInternalField.TablesCreated +=
							new MappingEventHandler( MergeTableFromObjectInternal_TablesCreated );
					MergeTableFromObjectInternalField.InfoMessage +=
							new InfoMessageEventHandler( MergeTableFromObjectInternal_InfoMessage );
				}
				return MergeTableFromObjectInternalField;
			}

			set
			{
				// Unsubscribing with a new delegate of the same target and method removes the
				// earlier subscription, since delegates compare by target and method.
				if( MergeTableFromObjectInternalField != null )
				{
					MergeTableFromObjectInternalField.TablesCreated -=
							new MappingEventHandler( MergeTableFromObjectInternal_TablesCreated );
				}
				MergeTableFromObjectInternalField = value;
				MergeTableFromObjectInternalField.TablesCreated +=
						new MappingEventHandler( MergeTableFromObjectInternal_TablesCreated );
			}
		}

		/// <summary>
		/// Create tables immediatly in method ProcessTable
		/// </summary>
		public bool CreateImmediatly
		{
			// Most settings here go through the MergeTableFromObjectInternal property, which creates
			// the engine on first use, while CheckDone and NameSuggesterGetTableOrFieldName read the
			// instance field directly and need it to have been created first.
			get => MergeTableFromObjectInternal.CreateImmediatlyField;
			set => MergeTableFromObjectInternal.CreateImmediatlyField = value;
		}

		/// <summary>
		/// If true table mappings and source names checks have been already donw
		/// </summary>
		public bool CheckDone
		{
			get => MergeTableFromObjectInternalField.CheckDone;
			set => MergeTableFromObjectInternalField.CheckDone = value;
		}

		/// <summary>
		/// SQL statements buffer
		/// </summary>
		public StringBuilder SqlBuffer
		{
			get => MergeTableFromObjectInternal.SqlBufferField;
		}

		/// <summary>
		/// Boolean field to pass to GetPropertiesOrFields to obtain either
		/// PropertyInfo for reflection object or FieldInfo.
		/// FieldInfo seems able to obtain anonymous class fields and avoid
		/// the use of underlying fields for properties
		/// </summary>
		public bool UseProperties
		{
			get => MergeTableFromObjectInternal.UsePropertiesField;
			set => MergeTableFromObjectInternal.UsePropertiesField = value;
		}

		/// <summary>
		/// Boolean field to use or not use name for field prefix in fields and tables names
		/// </summary>
		public bool UsePrefix
		{
			get => MergeTableFromObjectInternal.UsePrefixField;
			set => MergeTableFromObjectInternal.UsePrefixField = value;
		}

		/// <summary>
		/// Last error details have been placed
		/// </summary>
		public string ErrorDetails
		{
			get => MergeTableFromObjectInternal.ErrorDetailsField;
			set => MergeTableFromObjectInternal.ErrorDetailsField = value;
		}

		/// <summary>
		/// Table names by schema (TableName,TableSchema[])
		/// </summary>
		public WritableTuplet< string, string[] >[] TableNames
		{
			get
			{
				// Table names are read from the schema once and cached; later schema changes are
				// not seen until TableNamesField is reset.
				if( MergeTableFromObjectInternal.TableNamesField == null )
				{
					WritableTuplet< string, string[] >[] tableNames = DbSchema.Instance.GetTableNames().ToArray();
					MergeTableFromObjectInternal.TableNamesField = tableNames;
				}
				return MergeTableFromObjectInternal.TableNamesField;
			}
		}

		/// <summary>
		/// Given tables mappings and to be merged
		/// </summary>
		public TableMappingsType TableMappings
		{
			get => MergeTableFromObjectInternal.TablesMappingsField;
		}

		/// <summary>
		/// Build the SqlStatement for Database check or recreation given:
		/// - mergeTableFromObjectTablesCreated The event procedure to handle tables created
		/// - sourceType The type of the source object (It could be a collection or an anonymous type)
		/// - doCreateTables True if to create tables during SqlBuffer building.
		///                  In this case mergeTableFromObjectTablesCreated event have to be handled
		/// </summary>
		/// <param name="mergeTableFromObjectTablesCreated">Event to handle if doCreateTables is true</param>
		/// <param name="sourceType">Type of the object to merge</param>
		/// <param name="doCreateTables">Create tables. This raises the event associated</param>
		/// <returns>The SQL build buffer</returns>
		public string BuildStatementsForDatabase( MappingEventHandler mergeTableFromObjectTablesCreated
												, Type                sourceType, bool doCreateTables )
		{
			string infoMessage = "Building Statements for Database";
			new MergeTableFromObjectUtility()
					.RaiseInfoMessage( InfoMessage, this, infoMessage );
			if( mergeTableFromObjectTablesCreated != null )
			{
				// The handler is added on every call and never removed here, so repeated calls
				// with the same handler raise it more than once.
				MergeTableFromObjectInternal.TablesCreated += mergeTableFromObjectTablesCreated;
			}
			MergeTableFromObjectInternal
					.BuildStatementsForDatabase( sourceType, doCreateTables );
			infoMessage = "Done Statements for Database";
			new MergeTableFromObjectUtility()
					.RaiseInfoMessage( InfoMessage, this, infoMessage );
			// Returns the whole buffer, including statements from earlier calls unless
			// ClearSqlBuffer was called in between.
			return MergeTableFromObjectInternal.SqlBufferField.ToString();
		}

		/// <summary>
		/// Clears the SQL build buffer
		/// </summary>
		public void ClearSqlBuffer()
		{
			SqlBuffer.Remove( 0, SqlBuffer.Length );
		}

		/// <summary>
		/// Create and valorize target object from local MergeTableFromObject, sourceType and sourceTypeName
		/// given a list of primary key names and their data types
		/// </summary>
		/// <param name="localMergeTableFromObject">The local MergeTableFromObject type</param>
		/// <param name="sourceType">Type of the object</param>
		/// <param name="sourceTypeName">Type name of the object</param>
		/// <param name="primaryKeys">Primary keys list (FieldName,DataType)</param>
		/// <param name="values">ObjectEntry key values</param>
		/// <returns>The target object (for example dbo_Locations)</returns>
		public object CreateAndValorizeTargetObject( MergeTableFromObject localMergeTableFromObject
												   , Type                 sourceType
												   , string               sourceTypeName
												   , WritableTuplet< string, Type >[] primaryKeys
												   , params object[] values
												   )
		{
			return MergeTableFromObjectInternal
											   .CreateAndValorizeTargetObjectInternal
													( localMergeTableFromObject
													, sourceType, sourceTypeName, primaryKeys
													, values
													);
		}

		/// <summary>
		/// Constructs the SQL to delete a record with given table name
		/// </summary>
		/// <param name="mappings">Table mappings</param>
		/// <param name="tableName">Table name</param>
		/// <param name="value">WritableTuplet with reflection field name and value</param>
		/// <returns>SQL text</returns>
		public string CreateIfDeletableWhere( TableMappingsType mappings
											, string tableName, WritableTuplet< string, object,
												List< WritableTuplet< string, object > > > value )
		{
			// Starts from "0" so the sum has a neutral term; with no foreign key pointing at
			// tableName the result is "(0)=0", which is always true.
			string whereSql = "0";
			Dictionary< string, ForeignKeyDefinition > allForeignKeyDefinitions = GetAllForeignKeyDefinitions( mappings );
			foreach( string prop in allForeignKeyDefinitions.Keys )
			{
				ForeignKeyDefinition f = allForeignKeyDefinitions[ prop ];
				string targetType = f.TargetTableType.Name;
				// Only foreign keys whose target table is tableName add a count term; an array type
				// has no mapping of its own.
				if( !mappings.ContainsKey( targetType ) || mappings[ targetType ].TableName != tableName )
				{
					continue;
				}
				if( whereSql != "0" )
				{
					whereSql += " + ";
				}
				else
				{
					// The first term takes the place of the neutral one.
					whereSql = "";
				}
				// {0} is left in place for a later string.Format with the key value. Each term counts
				// the rows of a referencing table: ((select count(*) from A where T_ID={0}) +
				// (select count(*) from B where T_ID={0}))=0.
				whereSql += "(select count(*) from " + f.TableMappingProp.TableName + " where "
						  + f.TableMappingProp.FindFieldNameByPropertyName( prop.Substring( prop.IndexOf( '.' ) + 1 ) )
						  + "={0})";
			}
			return "(" + whereSql + ")=0";
		}

		/// <summary>
		/// Gets type properties or fields reflection informations given a source type. If UseProperties field is true
		/// try to collect properties informations elsewere otherwise fields reflection infromations are collected.
		/// </summary>
		/// <param name="sourceType">Type of which to collect reflection informations</param>
		/// <param name="properties">Output property reflection informations collected</param>
		/// <param name="fields">Output fields reflection informations collected</param>
		public void GetTypePropertiesOrFields( Type sourceType, out PropertyInfo[] properties, out FieldInfo[] fields )
		{
			MergeTableFromObjectInternal.GetTypePropertiesOrFields( UseProperties, sourceType, out properties, out fields );
		}

		/// <summary>
		/// NotFirst event raised when some informative messages is available
		/// </summary>
		public event InfoMessageEventHandler InfoMessage;

		/// <summary>
		/// Name suggester to correct table or field name and eventually add prefix
		/// </summary>
		/// <param name="nameForPrefix">Name prefix (possibly a table name)</param>
		/// <param name="name">Name to process</param>
		/// <returns>The processed name with prefix</returns>
		public string NameSuggesterGetTableOrFieldName( string nameForPrefix, string name )
		{
			return new MergeTableFromObjectUtility().GetTableOrFieldNameWithEventualPrefix
					( MergeTableFromObjectInternalField.UsePrefixField, nameForPrefix, name );
		}

		/// <summary>
		/// Process a table mapping from data in memory and values in database (SELECT CORRESPONDING VALUES)
		/// by filling mapping data
		/// </summary>
		/// <param name="mappings">Target mappings to process</param>
		/// <param name="mapping">Source mapping to process</param>
		/// <param name="tables">Table names and schemas to intialize a temporary table</param>
		public void ProcessMappingGenerateSelects( TableMappingsType                          mappings
												 , TableMapping                               mapping
												 , List< WritableTuplet< string, string[] > > tables )
		{
			// Nothing is selected when the mapping holds no key values, which also ends the
			// recursion through ProcessTopMapping.
			if( mapping.KeyValues.Count > 0 )
			{
				foreach( var kvListProp in mapping.ArrayProperties )
				{
					// Array properties whose mapping has already been removed from mappings are
					// skipped, so each mapping is processed at most once.
					if( !mappings.ContainsValue( kvListProp.Value.Item2 ) ) continue;
					var childKeyValues = new List< WritableTuplet< string, object, List< WritableTuplet< string, object > > > >();
					foreach( var keyValue in mapping.KeyValues )
					{
						// The child mapping briefly holds this one key value so BuildWhere and
						// BuildValuesFromKeyValues see it as their only {0} parameter.
						kvListProp.Value.Item2.KeyValues.Add( keyValue );
						int count = kvListProp.Value.Item2.KeyValues.Count;
						// Only the first foreign key of the child mapping is used; MoveNext is
						// assumed to succeed.
						var fkEnumerator = kvListProp.Value.Item2.ForeignKeys.Values.GetEnumerator();
						fkEnumerator.MoveNext();

						string primaryKeyPropertyName = kvListProp.Value.Item2.PrimaryKeyPropertyName;
						string keyField = kvListProp.Value.Item2.FindFieldNameByPropertyName( primaryKeyPropertyName );
						// Takes the second entry of PropertyTableFields as the column compared
						// against the parent key.
						string sourceFieldName = kvListProp.Value.Item2
														   .FindFieldNameByPropertyName( kvListProp.Value.Item2
																														 .PropertyTableFields[ 1 ].Item1 );

						ForeignKeyDefinition foreignKey = fkEnumerator.Current;
						ExtractTargetMappingKeyValues( kvListProp.Value.Item2, kvListProp.Value.Item2
													 , keyField, foreignKey, sourceFieldName, keyField, primaryKeyPropertyName );
						// Removes entries from the front: count is the list size right after the
						// add, so this drops the temporary key together with all earlier entries,
						// leaving only rows that ExtractTargetMappingKeyValues appended.
						for( int i = 0; i < count; i++ )
						{
							kvListProp.Value.Item2.KeyValues.RemoveAt( 0 );
						}
						// Those rows are kept aside, so the next parent key is again the only value.
						childKeyValues.AddRange( kvListProp.Value.Item2.KeyValues );
						kvListProp.Value.Item2.KeyValues.Clear();
						fkEnumerator.Dispose();
					}
					kvListProp.Value.Item2.KeyValues.AddRange( childKeyValues );
					string targetTableTypeName = kvListProp.Key;
					string targetTableTypeNamePlural = new MergeTableFromObjectUtility()
							.GetListTypeName( targetTableTypeName );
					// Descends into the child's top mapping, which is first removed from mappings.
					ProcessTopMapping( mappings, tables
									 , targetTableTypeNamePlural, kvListProp.Value.Item2 );
				}

				foreach( var fkv in mapping.ForeignKeys )
				{
					ForeignKeyDefinition fk             = fkv.Value;
					string               fkName         = fkv.Key;
					string               targetTableType = fk.TargetTableType.Name;
					if( mappings.ContainsKey( targetTableType ) )
					{
						TableMapping targetMapping           = mappings.ParentMergeTableFromObject.TableMappings[ targetTableType ];
						string       fkSourcePropertyName    = fk.SourcePropertyName;
						// Looks up the column by property name, falls back to the foreign key
						// name, and throws if neither matches.
						string       fkSourcePropertyNameNew = ExtractFieldNameByPropertyName( mapping, fkSourcePropertyName, false );
						if( fkSourcePropertyNameNew == null )
						{
							fkSourcePropertyNameNew = ExtractFieldNameByPropertyName( mapping, fkName, true );
						}
						string primaryKeyPropertyName = mapping.PrimaryKeyPropertyName;
						string primaryKeyField        = mapping.FindFieldNameByPropertyName( primaryKeyPropertyName );
						string targetTablePropertyName = fk.TargetTableTypePropertyName;
						ExtractTargetMappingKeyValues
								( mapping, targetMapping, fkSourcePropertyNameNew, fk
								, primaryKeyField, null, targetTablePropertyName );
						// Recurses into the referenced table using the key values just collected.
						ProcessTopMapping( mappings, tables, targetTableType, targetMapping );
					}
				}
			}
		}

		/// <summary>
		/// Process a table given names generating its Xml schema mappings
		/// given the instance to process and its type along with a boolean 
		/// indicating if to first drop the table, if it exists, then recreate it
		/// </summary>
		/// <param name="sourceObject">Source object to process</param>
		/// <param name="sourceType">Type of the source object</param>
		/// <param name="doCreateTables">Indicates if tables are to be created</param>
		/// <returns>Key values collection</returns>
		public List< WritableTuplet< string, object > > ProcessTableGivenNames( object sourceObject
																			  , Type   sourceType, bool doCreateTables )
		{
			return MergeTableFromObjectInternal
											   .ProcessTableGivenNamesInternal( sourceObject, sourceType, doCreateTables );
		}

		/// <summary>
		/// NotFirst event raised when tables was build
		/// </summary>
		public event TablesCreatedEventHandler TablesCreated;

		/// <summary>
		/// Values keep the order of KeyValues, matching the {0}..{n-1} placeholders from
		/// BuildWhere.
		/// </summary>
		internal object[] BuildValuesFromKeyValues( TableMapping mapping )
		{
			object[] values = new object[ mapping.KeyValues.Count ];
			for( int i = 0; i < mapping.KeyValues.Count; i++ )
			{
				values[ i ] = mapping.KeyValues[ i ].Item2;
			}
			return values;
		}

		/// <summary>
		/// Builds a SQL Where clause for a single table
		/// </summary>
		/// <param name="mapping">Table mapping</param>
		/// <param name="primaryKeyFieldsNames">Gets primary keys corresponding names foeld</param>
		/// <param name="sourceFieldName">Source field name</param>
		/// <returns>SQL Where clause</returns>
		internal string BuildWhere( TableMapping mapping, out string primaryKeyFieldsNames, int index
								  , string sourceFieldName )
		{
			// The index parameter is not used; primaryKeyFieldsNames always returns the delimited
			// source field.
			primaryKeyFieldsNames =
					DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter + sourceFieldName
				  + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter;
			// Example with three key values: WHERE [Col] in ({0}, {1}, {2}). With no key values
			// the "in (" is never closed.
			string whereString = " WHERE " + DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter +
								 sourceFieldName + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter + " in (";
			for( int i = 0; i < mapping.KeyValues.Count; i++ )
			{
				whereString += "{" + i + "}";
				if( i < mapping.KeyValues.Count - 1 )
					whereString += ", ";
				else
					whereString += ")";
			}
			return whereString;
		}

		private string ExtractFieldNameByPropertyName( TableMapping targetMapping
													 , string        propertyName
													 , bool          throwException )
		{
			string result = targetMapping.FindFieldNameByPropertyName( propertyName, false );
			// Retries without the "_" plus IdSuffix ending. Example with suffix Id: Customer_Id is
			// tried as Customer.
			if( result == null && propertyName.EndsWith
					( "_" + global::DataAccessLibrary.Utility.Base.StringHelpers.NameSuggester.Instance.IdSuffix ) )
			{
				string propertyNameShorter = propertyName
						.Substring( 0, propertyName.Length - global::DataAccessLibrary.Utility.Base.StringHelpers.NameSuggester.Instance.IdSuffix.Length - 1 );
				result = targetMapping.FindFieldNameByPropertyName( propertyNameShorter, false );
				if( throwException
				 && result == null )
				{
					// Last, a field whose name contains the shorter name.
					result = targetMapping.FindFieldNameByPropertyNameContaining( propertyNameShorter, false );
				}
			}
			if( throwException
			 && result == null )
			{
				throw new global::DataAccessLibrary.Utility.HelperClasses.ExceptionThrower().CreateException
					( "Error calling: " + global::DataAccessLibrary.Utility.Base.MethodDescriber.CreateMethodStringDescribingIt
							  ( MethodBase.GetCurrentMethod(), propertyName ) );
			}
			return result;
		}

		private void ExtractTargetMappingKeyValues( TableMapping            mapping
												  , TableMapping            targetMapping
												  , string                  primaryKeyField
												  , ForeignKeyDefinition    fk
												  , string                  sourceFieldName
												  , string                  keyField
												  , string                  targetTableTypePropertyName )
		{
			// Appends the statement "SELECT [key], {0} FROM [table]"; {0} is filled below with the
			// second selected column.
			mapping.SourceSelects
				   .Add( new WritableTuplet< ForeignKeyDefinition,
						                     string >( fk,
								                        "SELECT "
							                          + DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter +
							                            primaryKeyField
							                          + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter + ", {0} FROM "
							                          + DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter +
							                            mapping.TableName
							                          + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter ) );
			string primaryKeyFieldsQuoted;
			int    lastIndex = mapping.SourceSelects.Count - 1;
			// The passed primaryKeyField is overwritten by keyField, so it only reaches the SELECT
			// text built above.
			primaryKeyField = keyField;
			string whereString = BuildWhere( mapping, out primaryKeyFieldsQuoted
										   , lastIndex, sourceFieldName );
			if( primaryKeyField != null )
			{
				// When keyField is null, the second column falls back to the quoted source field
				// from BuildWhere.
				primaryKeyFieldsQuoted = primaryKeyField;
			}
			// Adds delimiters only when a delimiter is configured and the name is not already
			// quoted, so a name is never wrapped twice.
			if( DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter != ""
			 && !primaryKeyFieldsQuoted.StartsWith( DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter ) )
			{
				primaryKeyFieldsQuoted =
						DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter + primaryKeyFieldsQuoted
					  + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter;
			}
			mapping.SourceSelects[ lastIndex ].Item2 =
					string.Format( mapping.SourceSelects[ lastIndex ].Item2, primaryKeyFieldsQuoted );
			mapping.SourceSelects[ lastIndex ].Item2 += whereString;
			object[]      parameterValues = BuildValuesFromKeyValues( mapping );
			// Values fill the {n} placeholders of the WHERE ... in (...) list in KeyValues order.
			using DbDataReader dataReader = DataReaderUtility.Instance.GetDataReader( mapping.SourceSelects[ lastIndex ].Item2, parameterValues );
			while( dataReader.Read() )
			{
				object keyValue = dataReader[ 0 ];
				// DBNull is turned into null so FindItem can match null keys with null.
				if( keyValue == DBNull.Value )
				{
					keyValue = null;
				}
				string sourceTableTypePropertyName = targetTableTypePropertyName;
				string sourceTableTypeKeyFieldName = ExtractFieldNameByPropertyName
						( targetMapping, sourceTableTypePropertyName, true );
				IList  kvList     = targetMapping.KeyValues;
				// Rows are grouped by the value of the first column: one KeyValues entry per
				// distinct key, created on first sight.
				object keyValueRow = FindItem( sourceTableTypeKeyFieldName, keyValue, kvList
											 , GetObjectValueFromKeyValues, GetStringValueFromKeyValues );
				if( keyValueRow == null )
				{
					keyValueRow = WritableTuplet< string, object, List< WritableTuplet< string, object > > >
							.Create( sourceTableTypeKeyFieldName, keyValue, new List< WritableTuplet< string, object > >() );
					targetMapping.KeyValues.Add( ( WritableTuplet< string, object, List< WritableTuplet< string, object > > > ) keyValueRow );
				}
				// Cells are stored under the name [table].column and added only if that name and
				// value are not already in the row.
				object keyValueCell = FindItem( DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter
											  + mapping.TableName + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter
											  + "." + dataReader.GetName( 1 ), dataReader[ 1 ], ( ( WritableTuplet< string, object, List< WritableTuplet< string, object > > > ) keyValueRow ).Item3
											, GetObjectValueFromListDuet, GetStringValueFromListDuet );
				if( keyValueCell == null )
				{
					keyValueCell =
							WritableTuplet< string, object >.Create( DataAccessLibrary.DataAccess.DataBase.Instance.BeginDelimiter
																   + mapping.TableName
																   + DataAccessLibrary.DataAccess.DataBase.Instance.EndDelimiter + "."
																   + dataReader.GetName( 1 ), dataReader[ 1 ] );
					( ( WritableTuplet< string, object, List< WritableTuplet< string, object > > > ) keyValueRow ).Item3
						.Add( ( WritableTuplet< string, object > ) keyValueCell );
				}
			}
		}


		/// <summary>
		/// Returns the first item whose name and value match, or null. With no value getter the
		/// first item in the list is returned whatever its name.
		/// </summary>
		private object FindItem( string fieldName, object value, IList list
							   , Model.Delegates.Database.GetObjectValueDelegate getObjectValue
							   , Model.Delegates.Database.GetStringValueDelegate getStringValue )
		{
			object found = null;
			for( int ii = 0; ii < list.Count; ii++ )
			{
				string fieldNameMappingRef = getStringValue( ii, list );
				object valueMappingRef     = getObjectValue == null ? null : getObjectValue( ii, list );
				// Values are compared by the runtime type of value; a null value matches only a
				// null stored value.
				if( fieldNameMappingRef == fieldName
				 && ( ( value == null && valueMappingRef == null )
				   || ( value != null
					 && global::DataAccessLibrary.Utility.Base.Array.DbConvertUtility.Instance.Compare( value.GetType(), value, valueMappingRef ) == 0 ) )
				 || getObjectValue == null )
				{
					found = list[ ii ];
					break;
				}
			}
			return found;
		}

		private Dictionary< string, ForeignKeyDefinition > GetAllForeignKeyDefinitions( TableMappingsType mappings )
		{
			Dictionary< string, ForeignKeyDefinition > result = new Dictionary< string, ForeignKeyDefinition >();
			foreach( string key in mappings.Keys )
			{
				foreach( KeyValuePair< string, ForeignKeyDefinition > f in mappings[ key ].ForeignKeys )
				{
					// Keys are prefixed with the mapping key, so foreign keys with the same name
					// in different mappings stay apart; the same full key twice throws.
					result.Add( key + "." + f.Key, f.Value );
				}
			}

			return result;
		}

		private object GetObjectValueFromKeyValues( int i, IList list )
		{
			return ( ( List< WritableTuplet< string, object, List< WritableTuplet< string, object > > > > ) list )[ i ].Item2;
		}

		private object GetObjectValueFromListDuet( int i, IList list )
		{
			return ( ( List< WritableTuplet< string, object > > ) list )[ i ].Item2;
		}

		private string GetStringValueFromKeyValues( int i, IList list )
		{
			return ( ( List< WritableTuplet< string, object, List< WritableTuplet< string, object > > > > ) list )[ i ].Item1;
		}

		private string GetStringValueFromListDuet( int i, IList list )
		{
			return ( ( List< WritableTuplet< string, object > > ) list )[ i ].Item1;
		}

		private void MergeTableFromObjectInternal_InfoMessage( object sender, ValueEventArgs< string > e )
		{
			// The delegate is copied to a local before it is passed on.
			var infoMessage = InfoMessage;
			new MergeTableFromObjectUtility().RaiseInfoMessage( infoMessage, this, e );
		}

		private void MergeTableFromObjectInternal_TablesCreated( object sender, Model.EventArgs.Datadase.MappingsArgs e )
		{
			if( TablesCreated != null )
			{
				TablesCreated( this, e );
			}
		}

		private void ProcessTopMapping( TableMappingsType mappings, List< WritableTuplet< string, string[] > > tables
									  , string                         targetTableTypeName, TableMapping targetMapping )
		{
			// GetTopMapping may change targetTableTypeName, and the changed name is the one
			// removed, so later passes skip this mapping.
			targetMapping = new ForeignKeys.SqlCommandCreator().GetTopMapping
					( targetMapping, mappings, ref targetTableTypeName, tables );
			mappings.Remove( targetTableTypeName );
			ProcessMappingGenerateSelects( mappings, targetMapping, tables );
		}
	}
}
