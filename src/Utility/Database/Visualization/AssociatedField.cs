using System;
using System.CodeDom;
using System.Collections.Generic;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;
using DataAccessLibrary.Model.Base;
using DataAccessLibrary.Model.Collections.Database;
using DataAccessLibrary.Model.Enums.Database;
using DataAccessLibrary.Model;

namespace DataAccessLibrary.Utility.Database.Visualization
{
    /// <summary>
    /// All state lives in the internal backing object; the public properties only read and write
    /// it.
    /// </summary>
    [Serializable]
    public class AssociatedField : KeyIndexerObject
    {
        private readonly Internals.Model.Database.Visualization.AssociatedFieldInternal _associatedFieldInternal;

        public AssociatedField()
        {
            // Created first so every property setter has a target; the backing object receives a
            // reference to this instance.
            _associatedFieldInternal = new Internals.Model.Database.Visualization.AssociatedFieldInternal(this);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the backing object exists before the
        /// assignments below run.
        /// </summary>
        internal AssociatedField(string associatedTable, string descriptionFields, string descriptionFieldsSelect, string valueField, string originalTableField, string otherWhere, string saveExpression)
            : this()
        {
            AssociatedTable = associatedTable;
            DescriptionFields = descriptionFields;
            DescriptionFieldsSelect = descriptionFieldsSelect;
            ValueField = valueField;
            OtherWhere = otherWhere;
            OriginalTableField = originalTableField;
            SaveExpression = saveExpression;
        }

        ///<summary>
        ///Holds the other fields to be loaded in addition to the field defining Value and Description.
        ///</summary>
        public OtherFieldsCollection LoadedFields
        {
            get
            {
                // Created on first read, so the getter never returns null and an untouched object
                // carries no collection.
                if (_associatedFieldInternal.LoadedFieldsField == null)
                {
                    _associatedFieldInternal.LoadedFieldsField = new OtherFieldsCollection();
                }
                return _associatedFieldInternal.LoadedFieldsField;
            }

        }

        public int AliasNumber { get { return _associatedFieldInternal.AliasNumber; } set { _associatedFieldInternal.AliasNumber = value; } }

        ///<summary>
        ///Table containing value and description.
        ///</summary>
        public string AssociatedTable { get { return _associatedFieldInternal.AssociatedTable; } set { _associatedFieldInternal.AssociatedTable = value; } }

        public string DescriptionFieldsAsString
        {
            get
            {
                return _associatedFieldInternal.GetDescriptionFieldsAsString();
            }
        }

        ///<summary>
        ///This Property wille be used for the Select element.
        ///If it is null, the Insert button will not be placed.
        ///</summary>
        public string DescriptionFieldsSelect { get{return _associatedFieldInternal.DescriptionFieldsSelectProperty;} set{_associatedFieldInternal.DescriptionFieldsSelectProperty=value;} }

        ///<summary>
        ///This text will be interpreted as a SQL expression.
        ///</summary>
        public string DescriptionFields { get { return _associatedFieldInternal.DescriptionFields; } set { _associatedFieldInternal.DescriptionFields = value; } }

        ///<summary>
        ///Retrieves DescriptionFields but if it is a code (contain ': ') will left out the code.
        ///Similar to: (select P.RunningTitle  from ProgramPart P where MediaId = P.ProgramPartId)
        ///return: RunningTitle
        ///</summary>
        public string DescriptionFieldNoCode
        {
            get
            {
                // DescriptionFields must be set, because a null value throws on Contains. Example:
                // "Code: cast(P.Id as varchar(10))" loses everything up to the last ": " and
                // becomes "cast(P.Id as varchar(10))", then "P.Id", whatever type it is cast to.
                string description = _associatedFieldInternal.DescriptionFields;
                if (description.Contains(": "))
                {
                    description = description.Substring(description.LastIndexOf(": ", System.StringComparison.Ordinal) + 2);
                }
                if (description.ToLower().Contains("cast("))
                {
                    description = description.Substring(description.ToLower().IndexOf("cast(", System.StringComparison.Ordinal) + "cast(".Length);
                    description = description.Substring(0, description.Length - description.Substring(description.ToLower().LastIndexOf (" as ", System.StringComparison.Ordinal)).Length); 
                }

                return description;
            }
        }

        public string DescriptionFieldNoCodeNoTableName
        {
            get
            {
                string description = DescriptionFieldNoCode;
                // A table name is taken to end with "}.", so "{ProgramPart}.RunningTitle" gives
                // "RunningTitle". Text without "}." is returned unchanged.
                if (description.Contains("}."))
                {
                    description = description.Substring(description.LastIndexOf("}.", System.StringComparison.Ordinal) + 2);
                }
                return description;
            }
        }


        ///<summary>
        ///Property - Insert a new entry in the associated table (the description fields will be asked) before creating the last Select with the new element added choosed.
        ///</summary>
        public string InsertButtonBeforeField { get { return _associatedFieldInternal.InsertButtonBeforeField; } set { _associatedFieldInternal.InsertButtonBeforeField = value; } }

        /// <summary>
        /// The key is stored in the backing object and is not derived from the table or field
        /// names.
        /// </summary>
        public override string Key { get { return _associatedFieldInternal.Key; } set { _associatedFieldInternal.Key = value; } }

        ///<summary>
        ///This is the original table field name (if it is OperatorId then you give OperatorName.
        ///If it is OwnerId then you give OwnerName)
        ///</summary>
        public string OriginalTableField { get { return _associatedFieldInternal.OriginalTableField; } set { _associatedFieldInternal.OriginalTableField = value; } }

        ///<summary>
        ///Property: This property defines the expression to decode
        ///the field in order to get the DescriptionField. ("{0}" will be repalced with the original field and
        ///"{1}" with the key) e.g. {0}=I.{1} will become ChannelId=I.IntegrationChannelId
        ///</summary>
        public string OtherDecodeWhere { get { return _associatedFieldInternal.GetOtherDecodeWhere(); } }

        ///<summary>
        ///Holds all "extra" fields to add when value is not enough to be unique.
        ///</summary>
        public List<TableVisualization.OtherFieldDefinition> OtherFields { get { return _associatedFieldInternal.OtherFieldsField ?? (_associatedFieldInternal.OtherFieldsField = new List<TableVisualization.OtherFieldDefinition>()); } }

        public string OtherWhere { get { return _associatedFieldInternal.OtherWhere; } set { _associatedFieldInternal.OtherWhere = value; } }

        ///<summary>
        ///Property: This expression count the item to be saved.
        ///Normally the Select takes the first item found. Using SaveExpression,
        ///will be possible in specifying "To take the last" was.
        ///Eg. SaveExpression="MAX(medCardId)" will save the last card.
        ///</summary>
        public string SaveExpression { get { return _associatedFieldInternal.SaveExpression; } set { _associatedFieldInternal.SaveExpression = value; } }

        ///<summary>
        ///This is the field to be inserted in the original table and it is the key of AssociatedTable .
        ///</summary>
        public string ValueField { get { return _associatedFieldInternal.ValueField; } set { _associatedFieldInternal.ValueField = value; } }

        /// <summary>
        /// Builds a new object and leaves the instance it is called on untouched. The select text
        /// is a correlated subquery that keeps "{0}" and "{1}" as placeholders. When that column is
        /// null, the case expression yields an empty string and the subquery does not run.
        /// </summary>
        public AssociatedField Create(string originalTableField, string associatedTable, string descriptionFields, string valueField)
        {
            string descriptionSelect = "";
            // Only the empty string is tested here; an empty descriptionFields leaves the select
            // text empty.
            if (descriptionFields != "")
            {
                // Delimiters come from DataBase.Instance and the top-1 wrapper from
                // DataBaseUtility.Instance, so the text follows the configured database.
                descriptionSelect = "SELECT " + DataBaseUtility.Instance.ToChar(
                    "tmp." + DataBase.Instance.BeginDelimiter + descriptionFields + DataBase.Instance.EndDelimiter)
                        + " FROM " + DataBase.Instance.BeginDelimiter + associatedTable + DataBase.Instance.EndDelimiter +
                                  " tmp where tmp." + DataBase.Instance.BeginDelimiter + valueField + DataBase.Instance.EndDelimiter + "=" +
                                    DataBase.Instance.BeginDelimiter + "{0}" + DataBase.Instance.EndDelimiter + "." + DataBase.Instance.BeginDelimiter + "{1}" + DataBase.Instance.EndDelimiter;
                descriptionSelect = "case when " + DataBase.Instance.BeginDelimiter + "{0}" + DataBase.Instance.EndDelimiter + "." +
                      DataBase.Instance.BeginDelimiter + "{1}" +
                      DataBase.Instance.EndDelimiter + " is not null then (" + DataBaseUtility.Instance.GetTopSql(descriptionSelect, 1) + ") else '' end";
            }
            // From here on, the stored DescriptionFields is the value field name. The description
            // column appears only inside the select text.
            descriptionFields = valueField;
            return new AssociatedField(associatedTable, descriptionFields,
                                       descriptionSelect, valueField, originalTableField, null, null);
        }

        public AssociatedField Create(string originalTableField, string associatedTable, string descriptionFields, string descriptionFieldsSelect, string valueField)
        {
            // The caller's select text is used as given, and OtherWhere and SaveExpression stay
            // null.
            return new AssociatedField(associatedTable, descriptionFields,
                                       descriptionFieldsSelect, valueField, originalTableField, null, null);
        }

        public CodeMethodInvokeExpression CreateAssociatedField()
        {
            return _associatedFieldInternal.CreateAssociatedFieldInternal();
        }

        /// <summary>
        /// Creates an CodeMethodInvokeExpression that creates an Associated Field. Here field = new Associated().Create(originalFieldName, "Operator", "OperatorName", "OperatorId", "Id").AsCombo(true,true);
        /// </summary>
        public CodeMethodInvokeExpression CreateAssociatedField(string originalFieldName,string otherFieldName)
        {
            return _associatedFieldInternal.CreateAssociatedFieldInternal(originalFieldName);
        }

        public virtual CodeStatement GenerateDecode(CodeMemberMethod method)
        {
            return _associatedFieldInternal.GenerateDecodeInternal(method);
        }

        /// <summary>
        /// Example: with AssociatedTable "Operator" and ValueField "Id", ("Program", "OperatorId",
        /// "Operator.Active=1") gives "Program LEFT JOIN Operator ON Program.OperatorId =
        /// Operator.Id AND Operator.Active=1". Names are not delimited here.
        /// </summary>
        public string GenerateJoin(string mainTable, string mainField, string otherCondition)
        {
            string extraCondition = "";
            // A null or empty otherCondition adds nothing; any other value is appended verbatim
            // after AND.
            if (!string.IsNullOrEmpty(otherCondition)) extraCondition = " AND " + otherCondition;
            return mainTable + " LEFT JOIN " + _associatedFieldInternal.AssociatedTable + " ON " + mainTable + "." + mainField + " = " + _associatedFieldInternal.AssociatedTable + "." + _associatedFieldInternal.ValueField + extraCondition;
        }

        public List<CodeStatement> GenerateLoadedFieldsStatement(CodeMemberMethod method, string tableType)
        {
            return _associatedFieldInternal.GenerateLoadedFieldsStatementInternal(method);
        }

        public CodeStatement GenerateStatement(CodeMemberMethod method, string tableType)
        {
            return _associatedFieldInternal.GenerateStatementInternal(method, tableType);
        }

        public override string ToString()
        {
            // Null members print as empty quotes.
            return "AssociatedTable: '" + _associatedFieldInternal.AssociatedTable + "'. OriginalTableField: '" + _associatedFieldInternal.OriginalTableField + "'. ValueField: '" + _associatedFieldInternal.ValueField + "'. DescriptionField: '" + _associatedFieldInternal.DescriptionFields + "'. OtherWhere: '" + _associatedFieldInternal.OtherWhere + "'. SaveExpression: '" + _associatedFieldInternal.SaveExpression + "'.";
        }

        /// <summary>
        /// Subclasses override this to change what ShowCode answers; the base answer is false.
        /// </summary>
        protected virtual bool DoShowCode()
        {
            return false;
        }

        internal bool ShowCode() { return DoShowCode(); }
    }
}
