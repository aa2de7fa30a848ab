/*
 * Members are distinct powers of two, declared out of numeric order; zero names none.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataAccessLibrary.Model.Enums.Database
{
    public enum SerializationType
    {
        BaseType = 1,
        Enumerable = 4,
        Dictionary = 2,
        Other = 8
    }
}
