/*
 * Exposes one shared instance whose AddWhereToCommandText returns the command text unchanged,
 * whatever the four statement-kind flags say.
 */
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.DataAccess.Utility;

namespace DataAccessLibrary.Database.Security
{
    public class CustomArrayTypeGenerator
    {
        internal CustomArrayTypeGenerator() { }

        public static CustomArrayTypeGenerator Instance { get; } = new CustomArrayTypeGenerator();

        public string AddWhereToCommandText(string commandText, bool isSelect, bool isInsert, bool isUpdate, bool isDelete)
        {
            return commandText;
        }
    }
}
