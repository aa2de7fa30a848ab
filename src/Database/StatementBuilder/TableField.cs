using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Types;

namespace DataAccessLibrary.Database.StatementBuilder
{
    /// <summary>
    /// A column of a CREATE TABLE; ToString renders it: "[Name] varchar(25) NULL".
    /// </summary>
    public class TableField
    {
        public string FieldName { get; set; }

        public DatabaseType FieldType { get; set; }

        public bool AllowNull { get; set; }

        /// <summary>
        /// Length of a string or binary column; 0 or less is max.
        /// </summary>
        public int StringSize { get; set; }

        public int TotalDecimalSize { get; set; } = 18;

        public int DecimalPartSize { get; set; } = 2;

        public override string ToString()
        {
            string type = FieldType.ToString();
            if (FieldType.HasLength)
            {
                type += "(" + (StringSize > 0 ? StringSize.ToString() : "max") + ")";
            }
            else if (FieldType.HasPrecision)
            {
                type += "(" + TotalDecimalSize + "," + DecimalPartSize + ")";
            }
            return DataBase.Instance.BeginDelimiter + FieldName + DataBase.Instance.EndDelimiter + " " + type + (AllowNull ? " NULL" : " NOT NULL");
        }
    }
}
