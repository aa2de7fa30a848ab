/*
 * Declares a public class with only a parameterless constructor, no state and no behaviour.
 */
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Database.Ddl;
using DataAccessLibrary.Database.StatementBuilder;

namespace DataAccessLibrary.Utility.Database.Serialization 
{
    public class GenericCollection
    {
        ///<summary>
        ///Construtor
        ///</summary>
        public GenericCollection()
        {
        }
  
    }
}
