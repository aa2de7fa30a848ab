/*
 * Holds the settings of an associated field, such as its associated table, description and value
 * columns, extra matched fields and loaded fields, and turns them into CodeDOM expressions and
 * statements and into SQL text fragments. Both Create overloads build a new
 * AssociatedField().Create(...) invocation. GenerateDecodeInternal assigns one of these into
 * Decodes keyed by OriginalTableField, and GenerateLoadedFieldsStatementInternal adds loaded
 * fields to the Decodes entry with that same key. GenerateStatementInternal passes one Create call
 * per field to base.GenerateTableDecode. Every generator reads the shared
 * DataBase.Instance.ConvertNamesToUpperCase flag at call time, so changing it between calls
 * changes the emitted names. GetDescriptionFieldsAsString and GetOtherDecodeWhere return text that
 * still contains {0} or ${n}$ placeholders.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.Utility.Database.Visualization;
using TableVisualization = DataAccessLibrary.Utility.Database.Visualization.TableVisualization;
using DataAccessLibrary.Utility.CodeGeneration;
using System.CodeDom;

namespace DataAccessLibrary.Internals.Model.Database.Visualization
{
    internal class AssociatedFieldInternal
    {
        internal int AliasNumber;
        internal string AssociatedTable;
        internal string DescriptionFields;
        internal string DescriptionFieldsSelectField;
        internal string InsertButtonBeforeField;
        internal string Key;
        internal DataAccessLibrary.Model.Collections.Database.OtherFieldsCollection LoadedFieldsField;

        internal string OriginalTableField;
        /// <summary>
        /// Backing list for OtherFields; it stays null until the getter is read, and
        /// GetOtherDecodeWhere reads it directly, so null counts as empty there without allocating.
        /// </summary>
        internal List<TableVisualization.OtherFieldDefinition> OtherFieldsField;
        internal string OtherWhere;
        /// <summary>
        /// The owning AssociatedField; its ShowCode() result decides one branch of
        /// GetDescriptionFieldsAsString.
        /// </summary>
        internal AssociatedField Parent;
        internal string SaveExpression;
        internal string ValueField;

        /// <summary>
        /// Only the strings read by the generators and by GetDescriptionFieldsAsString are set to
        /// empty; OriginalTableField, Key and InsertButtonBeforeField stay null, and
        /// OriginalTableField goes through ToUpper in the upper-casing branches, where null would
        /// throw, so it has to be assigned before those run.
        /// </summary>
        internal AssociatedFieldInternal(AssociatedField parent)
        {
            this.Parent = parent;

            this.AssociatedTable = string.Empty;

            this.DescriptionFields = string.Empty;
            this.DescriptionFieldsSelectProperty = string.Empty;
            this.ValueField = string.Empty;
            this.OtherWhere = string.Empty;
            this.SaveExpression = string.Empty;
        }

        /// <summary>
        /// Plain wrapper over DescriptionFieldsSelectField; a non-empty value takes precedence over
        /// every other branch in GetDescriptionFieldsAsString.
        /// </summary>
        internal string DescriptionFieldsSelectProperty
        {
            get
            {
                return this.DescriptionFieldsSelectField;
            }
            set
            {
                this.DescriptionFieldsSelectField = value;
            }
        }

        internal List<TableVisualization.OtherFieldDefinition> OtherFields
        {
            get
            {
                // Creates the list on first read so callers can Add without a null check; reading
                // it from GenerateStatementInternal therefore allocates an empty list if none
                // exists.
                return this.OtherFieldsField ?? (this.OtherFieldsField = new List<TableVisualization.OtherFieldDefinition>());
            }
        }

        internal DataAccessLibrary.Model.Collections.Database.OtherFieldsCollection LoadedFields
        {
            get
            {
                // Same lazy creation as OtherFields, so GenerateLoadedFieldsStatementInternal sees
                // an empty collection rather than null and emits nothing.
                return this.LoadedFieldsField ?? (this.LoadedFieldsField = new DataAccessLibrary.Model.Collections.Database.OtherFieldsCollection());
            }
        }

        /// <summary>
        /// Emits new AssociatedField().Create(originalField, table, descriptionFields,
        /// selectExpression, valueField). When the database converts names to upper case, every
        /// argument is upper-cased so it matches the stored names.
        /// </summary>
        internal CodeMethodInvokeExpression CreateAssociatedFieldInternal()
        {
            // The flag is read from the DataBase singleton on every call rather than cached in
            // this object.
            if (DataAccessLibrary.DataAccess.DataBase.Instance.ConvertNamesToUpperCase)
            {
                return ExpressionGenerator.Instance.MethodInvocation(
                                            ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                            , "Create"
                                            , ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFields.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFieldsSelectProperty.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression(this.ValueField.ToUpper()));
            }

            return ExpressionGenerator.Instance.MethodInvocation(
                                            ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                            , "Create"
                                            , ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField)
                                            , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable)
                                            , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFields)
                                            , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFieldsSelectProperty)
                                            , ExpressionGenerator.Instance.ValueExpression(this.ValueField));
        }

        /// <summary>
        /// Builds a Create call for one extra field: the field name fills both the first and the
        /// last argument, the associated table is shared, and the description and select arguments
        /// are empty strings, which upper-casing leaves unchanged. For field CODE and table T it
        /// emits new AssociatedField().Create("CODE", "T", "", "", "CODE").
        /// </summary>
        internal CodeMethodInvokeExpression CreateAssociatedFieldInternal(string originalFieldName)
        {
            if (DataAccessLibrary.DataAccess.DataBase.Instance.ConvertNamesToUpperCase)
            {
                return ExpressionGenerator.Instance.MethodInvocation(
                                            ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                            , "Create"
                                            , ExpressionGenerator.Instance.ValueExpression(originalFieldName.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable.ToUpper())
                                            , ExpressionGenerator.Instance.ValueExpression("")
                                            , ExpressionGenerator.Instance.ValueExpression("")
                                            , ExpressionGenerator.Instance.ValueExpression(originalFieldName.ToUpper()));
            }

            return ExpressionGenerator.Instance.MethodInvocation(
                                            ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                            , "Create"
                                            , ExpressionGenerator.Instance.ValueExpression(originalFieldName)
                                            , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable)
                                            , ExpressionGenerator.Instance.ValueExpression("")
                                            , ExpressionGenerator.Instance.ValueExpression("")
                                            , ExpressionGenerator.Instance.ValueExpression(originalFieldName));
        }

        /// <summary>
        /// Emits Decodes["&lt;OriginalTableField&gt;"] = new AssociatedField().Create(...,
        /// ValueField). The indexer key is never upper-cased, even when the arguments are.
        /// </summary>
        internal CodeStatement GenerateDecodeInternal(CodeMemberMethod method)
        {
            if (DataAccessLibrary.DataAccess.DataBase.Instance.ConvertNamesToUpperCase)
            {
                return StatementGenerator.Instance.AssignementFromExpression(method
                                                    , ExpressionGenerator.Instance.PropertyReferenceExpression(null, "Decodes", ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField))
                                                    , ExpressionGenerator.Instance.MethodInvocation(
                                                        ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                                        , "Create"
                                                        , ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField.ToUpper())
                                                        , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable.ToUpper())
                                                        , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFields.ToUpper())
                                                        , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFieldsSelectProperty.ToUpper())
                                                        , ExpressionGenerator.Instance.ValueExpression(this.ValueField.ToUpper())));
            }
            else
                return StatementGenerator.Instance.AssignementFromExpression(method
                                                                , ExpressionGenerator.Instance.PropertyReferenceExpression(null, "Decodes", ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField))
                                                                , ExpressionGenerator.Instance.MethodInvocation(
                                                                    ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(AssociatedField)))
                                                                    , "Create"
                                                                    , ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField)
                                                                    , ExpressionGenerator.Instance.ValueExpression(this.AssociatedTable)
                                                                    , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFields)
                                                                    , ExpressionGenerator.Instance.ValueExpression(this.DescriptionFieldsSelectProperty)
                                                                    , ExpressionGenerator.Instance.ValueExpression(this.ValueField)));
        }

        /// <summary>
        /// Emits one Decodes["&lt;OriginalTableField&gt;"].LoadedFields.Add(new
        /// OtherFieldDefinition(other, original)) call per loaded field, in collection order. An
        /// empty collection gives an empty list.
        /// </summary>
        internal List<CodeStatement> GenerateLoadedFieldsStatementInternal(CodeMemberMethod method)
        {
            List<CodeStatement> statements = new List<CodeStatement>();

            for (int i = 0; i < this.LoadedFields.Count; i++)
            {
                // Each statement indexes Decodes by the unconverted OriginalTableField, so it
                // reaches the entry that GenerateDecodeInternal assigns under the same key.
                statements.Add(
                    StatementGenerator.Instance.MethodInvocation(
                        method
                        , ExpressionGenerator.Instance.PropertyReferenceExpression(ExpressionGenerator.Instance.PropertyReferenceExpression(null, "Decodes", ExpressionGenerator.Instance.ValueExpression(this.OriginalTableField)), "LoadedFields")
                        , "Add"
                        , ExpressionGenerator.Instance.ObjectInstantiation(UtilityGenerator.Instance.TypeReference(typeof(TableVisualization.OtherFieldDefinition))
                            , ExpressionGenerator.Instance.ValueExpression(this.LoadedFields[i].OtherFieldName)
                            , ExpressionGenerator.Instance.ValueExpression(this.LoadedFields[i].OriginalFieldName))));
            }

            return statements;
        }

        /// <summary>
        /// Collects the main Create call, then one Create per OtherFields entry in list order, and
        /// finally puts typeof(tableType) in front. With other fields A and B, the emitted call is
        /// base.GenerateTableDecode(typeof(tableType), Create(main...), Create(A...),
        /// Create(B...)).
        /// </summary>
        internal CodeStatement GenerateStatementInternal(CodeMemberMethod method, string tableType)
        {
            List<CodeExpression> codeExpressions = new List<CodeExpression>();
            codeExpressions.Add(
                                this.CreateAssociatedFieldInternal());

            for (int i = 0; i < this.OtherFields.Count; i++)
            {
                codeExpressions.Add(this.CreateAssociatedFieldInternal(this.OtherFields[i].OriginalFieldName));
            }

            // Inserted at index 0 after the loop so that the type argument comes first whatever
            // the number of other fields.
            codeExpressions.Insert(0, ExpressionGenerator.Instance.TypeOfExpression(tableType));
            return StatementGenerator.Instance.MethodInvocation(
                        method,
                        ExpressionGenerator.Instance.BaseExpression(),
                        "GenerateTableDecode",
                        codeExpressions.ToArray());
        }

        /// <summary>
        /// Picks the SQL text for the description, checking in order: an explicit select
        /// expression, then whether Parent hides codes (the raw DescriptionFields is returned),
        /// then a registered provider with a CustomValue (its CustomToChar builds the text), then a
        /// built-in form for System.Data.SqlClient, and finally a generic concatenation.
        /// </summary>
        internal string GetDescriptionFieldsAsString()
        {
            string returnValue;

            // A select expression is wrapped in parentheses, so "a+b" becomes "(a+b)".
            if (!string.IsNullOrEmpty(this.DescriptionFieldsSelectProperty))
                returnValue = "(" + this.DescriptionFieldsSelectProperty + ")";
            else if (!Parent.ShowCode())
                returnValue = this.DescriptionFields;
            else if ((DataAccessLibrary.DataAccess.DataBase.Instance.ProviderName != null) && (DataAccessLibrary.DataAccess.DataBase.Instance.AddedProviders.ContainsKey(DataAccessLibrary.DataAccess.DataBase.Instance.ProviderName)) && (DataAccessLibrary.DataAccess.DataBase.Instance.AddedProviders[DataAccessLibrary.DataAccess.DataBase.Instance.ProviderName].CustomValue != null))
                returnValue = DataAccessLibrary.DataAccess.DataBase.Instance.AddedProviders[DataAccessLibrary.DataAccess.DataBase.Instance.ProviderName].CustomToChar(this.ValueField, this.DescriptionFields);
            else
            {
                // Only reached when no registered provider supplies a CustomValue; the provider
                // name is compared exactly, so any other spelling falls through to the generic
                // form.
                if (DataAccessLibrary.DataAccess.DataBase.Instance.ProviderName == "System.Data.SqlClient")
                {
                    // Each '|'-separated description column is cast separately; with ValueField ID
                    // and DescriptionFields NAME|CODE the result is cast({0}.ID as varchar(50)) ||
                    // ': ' || cast({0}.NAME as varchar(50))|| cast({0}.CODE as varchar(50)).
                    string[] parts = this.DescriptionFields.Split('|');
                    string value = "cast({0}." + this.ValueField + " as varchar(50)) || ': ' ";

                    // The Replace collapses a doubled {0}. prefix per part, so a part already
                    // written as {0}.NAME is not prefixed twice; the ValueField segment built
                    // above is not passed through it.
                    for (int i = 0; i < parts.Length; i++)
                        value += ("|| cast({0}." + parts[i] + " as varchar(50))").Replace("{0}.{0}.", "{0}.");

                    // Returns directly, bypassing returnValue; the {0} placeholder is left in the
                    // text.
                    return value;
                }

                // Generic form: ValueField ID and DescriptionFields NAME give {0}.ID+ ': ' +
                // {0}.NAME. DescriptionFields is not split on '|' here, and the Replace runs over
                // the whole string.
                returnValue = ("{0}." + this.ValueField + "+ ': ' + {0}." + this.DescriptionFields).Replace("{0}.{0}.", "{0}.");
            }

            return returnValue;
        }

        /// <summary>
        /// Builds a condition template that binds each other field to a positional placeholder.
        /// Fields A and B give A=${0}$ § B=${1}$, with the separator only between entries, and no
        /// fields give 1=1, which is always true.
        /// </summary>
        internal string GetOtherDecodeWhere()
        {
            string where = "";

            // Reads the backing field so that an OtherFields list that was never read is treated
            // as empty without being created.
            if ((this.OtherFieldsField == null) || (this.OtherFieldsField.Count == 0))
                where = "1=1";
            else
            {
                for (int i = 0; i < this.OtherFieldsField.Count; i++)
                {
                    where += this.OtherFieldsField[i].OriginalFieldName + "=${" + i.ToString() + "}$";
                    if (i < this.OtherFieldsField.Count - 1)
                        where += " § ";
                }
            }

            return where;
        }
    }
}
