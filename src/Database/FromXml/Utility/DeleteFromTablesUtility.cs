/*
 * Deletes rows for a type and its related tables by calling ImportExportUtility.DeleteFromTables
 * and passing it a handler that receives the discovered table order.
 * DeleteFromTablesAskingPrimaryKeyValues stores the source type, the ask flag and the key-value
 * provider in a fresh instance whose handler uses them. The handler takes the mapping dictionary
 * returned by DuplicateTableMappings, finds the top mapping and replaces its key values with the
 * pairs the provider returns for the top table. It then generates selects over the remaining
 * mappings and gives each mapping in the event's own dictionary that still lacks key values a
 * placeholder primary-key entry.
 */
namespace DataAccessLibrary.Database.FromXml.Utility
{
    using System;
    using System.Collections.Generic;
    using Batch;
    using FromXml;
    using Model.Base.Tuples;
    using Model.EventArgs.Datadase;
    using ToFromDatabase;

    public class DeleteFromTablesUtility
    {
        private readonly bool _askPrimaryKeyValues;
        private readonly Func<string, WritableTuplet<string, object>[]> _getValues;
        private readonly Type _sourceType;

        /// <summary>
        /// Leaves the three fields at false, null and null. The handler's work is done by the
        /// per-call instance built from the private constructor.
        /// </summary>
        internal DeleteFromTablesUtility()
        {
        }

        public static DeleteFromTablesUtility Instance { get; } = new DeleteFromTablesUtility();

        private DeleteFromTablesUtility(
            Type sourceType,
            bool askPrimaryKeyValues,
            Func<string, WritableTuplet<string, object>[]> getValues)
        {
            this._sourceType = sourceType;
            this._askPrimaryKeyValues = askPrimaryKeyValues;
            this._getValues = getValues;
        }

        /// <summary>
        /// Appends arrayTypesTmp to arrayTypes, creating the target list only when there is
        /// something to add. With a null source, the ref list is left as it was, possibly null.
        /// </summary>
        public void AddArrayTypesToReturnCollectionOfArrayTypes(
            ref List<Type> arrayTypes,
            List<Type> arrayTypesTmp)
        {
            if (arrayTypesTmp != null)
            {
                if (arrayTypes == null)
                {
                    arrayTypes = new List<Type>();
                }

                arrayTypes.AddRange(arrayTypesTmp);
            }
        }

        public void DeleteFromTablesAskingPrimaryKeyValues(
            string defaultFileName,
            Type sourceType,
            bool generaScript,
            WhatToDo whatToDo,
            string defaultFilter,
            bool askPrimaryKeyValues,
            MergeTableFromObject mergeTableFromObject,
            Func<string, WritableTuplet<string, object>[]> getValues)
        {
            // A separate instance holds the arguments because the event handler receives only the
            // sender and the TableOrderArgs.
            DeleteFromTablesUtility deleteFromTablesUtility = new DeleteFromTablesUtility(
                sourceType,
                askPrimaryKeyValues,
                getValues);

            List<string> filters = new List<string>() { "Type" };
            new ImportExportUtility().DeleteFromTables(
                defaultFileName,
                sourceType,
                whatToDo,
                null,
                mergeTableFromObject,
                filters,
                deleteFromTablesUtility.mergeTableFromObject_TablesOrderDiscovered);
        }

        private void CompleteKeyValuesOfNonReferencedTables(
            TableOrderArgs e)
        {
            // Iterates e.Mappings, not mappingsCopy, so placeholders are added to the dictionary
            // carried by the event.
            foreach (FromXml.TableMappings.TableMapping items in e.Mappings.Values)
            {
                if (items.KeyValues.Count == 0)
                {
                    // The placeholder is (primary key column, null, empty list).
                    // FindFieldNameByPropertyName throws if the primary key property has no entry
                    // in PropertyTableFields.
                    items.KeyValues.Add(
                        new WritableTuplet<string, object, List<WritableTuplet<string, object>>>(
                            items.FindFieldNameByPropertyName(items.PrimaryKeyPropertyName),
                            null,
                            new List<WritableTuplet<string, object>>()));
                }
            }
        }

        private void mergeTableFromObject_TablesOrderDiscovered(
            object sender,
            TableOrderArgs e)
        {
            // The later Remove acts on this returned dictionary, not on e.Mappings.
            FromXml.TableMappings.TableMappingsType mappingsCopy = new Database.ForeignKeys.SqlCommandCreator()
                .DuplicateTableMappings(e.Mappings);

            // The dictionary indexer throws KeyNotFoundException if no mapping is keyed by the
            // source type's name.
            FromXml.TableMappings.TableMapping tableMapping = mappingsCopy[this._sourceType.Name];

            List<WritableTuplet<string, string[]>> tables = e.Tables;
            string topTypeName = this._sourceType.Name;
            // May change topTypeName through ref; the later Remove uses that updated name, so the
            // top mapping is the one taken out.
            tableMapping = new Database.ForeignKeys.SqlCommandCreator()
                .GetTopMapping(tableMapping, mappingsCopy, ref topTypeName, tables);
            string topTableName = tableMapping.TableName;

            // Unless asking was requested and a provider was given, the handler does nothing
            // further, including the placeholder step.
            if (this._askPrimaryKeyValues && this._getValues != null)
            {
                WritableTuplet<string, object>[] keyValues = this._getValues.Invoke(topTableName);
                // A null result keeps the top mapping's existing key values, but selects are still
                // generated.
                if (keyValues != null)
                {
                    WritableTuplet<string, object, List<WritableTuplet<string, object>>>[] newKeyValues =
                        new WritableTuplet<string, object, List<WritableTuplet<string, object>>>[keyValues.Length];
                    for (int i = 0; i < keyValues.Length; i++)
                    {
                        // Each (column, value) pair becomes a key entry with an empty list. For
                        // example, a provider result of [("ID", 5)] gives one entry ("ID", 5, []).
                        newKeyValues[i] = new WritableTuplet<string, object, List<WritableTuplet<string, object>>>(
                            keyValues[i].Item1,
                            keyValues[i].Item2,
                            new List<WritableTuplet<string, object>>());
                    }

                    // Clear followed by AddRange replaces rather than appends, because KeyValues
                    // has no setter.
                    tableMapping.KeyValues.Clear();
                    tableMapping.KeyValues.AddRange(newKeyValues);
                }

                mappingsCopy.Remove(topTypeName);
                // The top mapping is passed separately from the remaining mappings, since it was
                // removed from mappingsCopy just above.
                new MergeTableFromObject().ProcessMappingGenerateSelects(mappingsCopy, tableMapping, tables);

                // Placeholders are added only after ProcessMappingGenerateSelects has run.
                this.CompleteKeyValuesOfNonReferencedTables(e);
            }
        }
    }
}
