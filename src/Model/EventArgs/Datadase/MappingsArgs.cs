/*
 * Event arguments carrying one TableMappingsType, set once in the constructor and exposed
 * read-only.
 */
using System;
using DataAccessLibrary.Database.FromXml.TableMappings;

namespace DataAccessLibrary.Model.EventArgs.Datadase
{
    public class MappingsArgs : System.EventArgs
    {
        public MappingsArgs(TableMappingsType mappings)
        {
            Mappings = mappings;
        }
        public TableMappingsType Mappings { get; }
    }
}
