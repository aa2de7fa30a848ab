/*
 * Builds an XML document from a self-referencing table. The root element holds one node per row
 * whose parent column is null, and each node holds the rows that name its id as parent,
 * recursively. Column values go into attributes escaped with SecurityElement.Escape. Table and
 * column names are wrapped in DataBase delimiters, with the end delimiter doubled inside the name.
 */
using System;
using System.Data.Common;
using System.Security;
using CoreLibrary;
using CoreLibrary.Conversion;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class XmlGenerator
    {
        public static XmlGenerator Instance { get; } = new XmlGenerator();
	    internal XmlGenerator() { }

        public string GetFullXml(string tableName,string nodeName,string rootName,string elementName,string idAttributeName, string idParentName)
        {
            // The root name is inserted without escaping. The tree starts from DBNull.Value, which
            // selects the top-level rows.
            return "<?xml version=\"1.0\"?><" + rootName + ">" + GetTreeAsXml(nodeName, tableName, elementName, idAttributeName, idParentName, DBNull.Value) + "</" + rootName + ">";
        }

        /// <summary>
        /// Public entry for a subtree below a given parent id; the recursion also comes back
        /// through here.
        /// </summary>
        public string GetTreeAsXml(string nodeName, string tableName, string elementName, string idAttributeName, string idParentName, object parentValue)
        {
            return GetTreeAsXmlInternal(nodeName, tableName, elementName, idAttributeName, idParentName, parentValue);
        }

        private string GetTreeAsXmlInternal(string nodeName, string tableName, string elementName, string idAttributeName, string idParentName, object parentValue)
        {
            // The parameter is always built, but for DBNull the SQL uses "is null" and does not
            // refer to it. Ids are sent as AnsiString whatever their column type.
            DbParameter par = ParameterUtility.Instance.GetParameter<DbParameter>(null, "Par", System.Data.DbType.AnsiString, parentValue);
            using System.Data.Common.DbDataReader rd = DataReaderUtility.Instance.GetDataReader("select " + Delimit(elementName) + ", " + Delimit(idAttributeName) + " from " + Delimit(tableName) + " where " + Delimit(idParentName) + ((parentValue == DBNull.Value) ? " is null" : "=" + par.ParameterName), par);
            string retVal = "";
            // Spaces are removed only from the attribute names, so a column "Node Name" becomes
            // attribute NodeName, while the row is still read by the original column name.
            string idAttributeXmlName = idAttributeName.Replace(" ", "");
            string elementXmlName = elementName.Replace(" ", "");    
            
            // Each row recurses while its reader is still open, so one reader stays open for every
            // level of depth, and each is closed when its level ends or fails; a cycle in the
            // parent ids never ends.
            while (rd.Read())
            {
                // The child query takes this row's raw id value, so children are matched by the id
                // column's stored value.
                retVal += "<" + nodeName + " " + elementXmlName + "=\"" + SecurityElement.Escape(DbConvert.Instance.ToString(rd[elementName])) + "\" " + idAttributeXmlName + "=\"" + SecurityElement.Escape(DbConvert.Instance.ToString(rd[idAttributeName])) + "\" >" 
                        + GetTreeAsXml(nodeName, tableName, elementName, idAttributeName, idParentName, rd[idAttributeName]) 
                        + " </" + nodeName + ">";
            }
            rd.Close();
            return retVal;
        }

        /// <summary>
        /// With delimiters [ and ], the name a]b becomes [a]]b]. A null name becomes the delimiters
        /// alone.
        /// </summary>
        private string Delimit(string name)
        {
            string endDelimiter = DataBase.Instance.EndDelimiter;
            if (name != null && !string.IsNullOrEmpty(endDelimiter))
            {
                name = name.Replace(endDelimiter, endDelimiter + endDelimiter);
            }
            return DataBase.Instance.BeginDelimiter + name + DataBase.Instance.EndDelimiter;
        }
    }
}
