using System;
using DataAccessLibrary.Model.Base;
namespace DataAccessLibrary.Utility.Database.Visualization.TableVisualization
{
    /// <summary>
    /// Key and OriginalFieldName read and write the same field. Changing either one changes the
    /// other, including the key that keyed collections match on.
    /// </summary>
    [Serializable]
    public class OtherFieldDefinition : KeyIndexerObject
    {
        #region Init

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="otherFieldName">Name of the field.</param>
        /// <param name="originalFieldName">Name of the <see cref="DataAccessLibrary.Database.StatementBuilder.TableField"/> the OtherFied slould be associated with.</param>
        public OtherFieldDefinition(string otherFieldName, string originalFieldName)
		{
            // The two-argument form always includes the field in the where expression.
            _useInWhere = true;
            _otherFieldName = otherFieldName;
			_originalFieldName = originalFieldName ;
		}

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="otherFieldName">Name of the field.</param>
        /// <param name="originalFieldName">Name of the <see cref="DataAccessLibrary.Database.StatementBuilder.TableField"/> the OtherFied slould be associated with.</param>
        /// <param name="useInWhere">If this field is to be included in the where expression.</param>
        public OtherFieldDefinition(string otherFieldName, string originalFieldName, bool useInWhere)
        {
            _otherFieldName = otherFieldName;
            _originalFieldName = originalFieldName;
            _useInWhere = useInWhere;
        }
        #endregion

        // gets or sets the Key of this object
        /// <summary>
        /// Gets or sets the value uniquely identifying this object.
        /// </summary>
        public override string Key
        {
            get { return _originalFieldName; }
            set { _originalFieldName = value; }
        }

        // gets or sets the name of _originalFieldName member
        private string _originalFieldName;

        /// <summary>
        /// Gets or sets the name of the <see cref="DataAccessLibrary.Database.StatementBuilder.TableField"/> this OtherField is associated with.
        /// </summary>
        public string OriginalFieldName
        {
            get { return _originalFieldName; }
            set { _originalFieldName = value; }
        }
		
        // gets or sets the name of _otherFieldName member
        private string _otherFieldName;
        /// <summary>
        /// Gets or sets the name of the OtherField
        /// </summary>
		public string OtherFieldName
		{
			get { return _otherFieldName; }
			set {_otherFieldName=value;}
		}

        // gets or sets the name of _useInWhere member
        private bool _useInWhere;

        /// <summary>
        /// Gets or sets whether this field is to be included in the where expression.
        /// </summary>
        public bool UseInWhere
        {
            get { return _useInWhere; }
            set { _useInWhere = value; }
        }

        #region Specialized public methods
        // specialized override of the standard ToString() method for this object
        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        public override string ToString()
        {
            // Returns a template, not final text. OtherFieldName "ChannelId" and OriginalFieldName
            // "Id" give "{0}.ChannelId={1}.Id", and string.Format with "I" and "T" turns that into
            // "I.ChannelId=T.Id".
            return "{0}." + _otherFieldName + "={1}." + _originalFieldName;
        }
        #endregion

    }
}
