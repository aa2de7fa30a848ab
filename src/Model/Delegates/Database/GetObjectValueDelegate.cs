/*
 * Callback taking an index and a non-generic IList and returning an object.
 */
using System.Collections.Generic;
using System.Collections;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate object GetObjectValueDelegate(int i, IList list);
}
