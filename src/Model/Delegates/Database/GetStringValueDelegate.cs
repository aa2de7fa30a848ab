/*
 * Matches the object-value delegate's parameters, but the value returned is a string.
 */
using System.Collections.Generic;
using System.Collections;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate string GetStringValueDelegate(int i, IList list);
}
