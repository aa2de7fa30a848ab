/*
 * Names a keyed collection of OtherFieldDefinition items and adds no members of its own.
 */
using System;

namespace DataAccessLibrary.Model.Collections.Database
{
    [Serializable]
    public class OtherFieldsCollection : BaseCollection<DataAccessLibrary.Utility.Database.Visualization.TableVisualization.OtherFieldDefinition>
	{
	}
}
