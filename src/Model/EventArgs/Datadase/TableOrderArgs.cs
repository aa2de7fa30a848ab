/*
 * Adds to the mappings event arguments a list of tuplets pairing a string with a string array. The
 * getter returns that same list, so handlers can change its contents.
 */
using System;
using System.Collections.Generic;
using DataAccessLibrary.Database.FromXml.TableMappings;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.Model.EventArgs.Datadase
{
    public class TableOrderArgs : MappingsArgs
    {
        public TableOrderArgs(TableMappingsType mappings, List<WritableTuplet<string, string[]>> tables):base(mappings)
        {
            Tables = tables;
        }
        public List<WritableTuplet<string,string[]>> Tables { get;}
    }
}
