/*
 * A component whose state lives in a DatabaseSynchronizerInternal built with a reference back to
 * this object. The properties here read and write that inner object's fields, and DoWork hands the
 * run to it. The three table lists are created empty on first read, so their getters never return
 * null, and only DiffSourceDatabaseTables can be replaced from outside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Database.Utility;
using DataAccessLibrary.Model.Delegates.Database;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class DatabaseSynchronizer : Component
    {
        private readonly DatabaseSynchronizerInternal _databaseSynchronizerInternal;

        public DatabaseSynchronizer()
        {
            _databaseSynchronizerInternal = new DatabaseSynchronizerInternal(this);
        }

        public List<DataTable> DiffSourceDatabaseTables
        {
            get
            {
                // Assigning null through the setter is allowed; the next read replaces it with a
                // new empty list.
                return _databaseSynchronizerInternal.DiffSourceDatabaseTablesField ?? (_databaseSynchronizerInternal.DiffSourceDatabaseTablesField = new List<DataTable>());
            }

            set
            {
                _databaseSynchronizerInternal.DiffSourceDatabaseTablesField = value;
            }
        }

        public List<DataTable> OldSourceDatabaseTables
        {
            get
            {
                return _databaseSynchronizerInternal.OldSourceDatabaseTablesField ?? (_databaseSynchronizerInternal.OldSourceDatabaseTablesField = new List<DataTable>());
            }
        }

        public string SchemaName
        {
            get
            {
                return _databaseSynchronizerInternal.SchemaNameField;
            }

            set
            {
                _databaseSynchronizerInternal.SchemaNameField = value;
            }
        }

        /// <summary>
        /// Stored in milliseconds but exposed in whole minutes. Setting 5 stores 300000, and
        /// integer division drops any remainder when the value is read back.
        /// </summary>
        public int SleepTime
        {
            get
            {
                return _databaseSynchronizerInternal.SleepTimeField / 60000;
            }

            set
            {
                _databaseSynchronizerInternal.SleepTimeField = value * 60000;
            }
        }

        public List<DataTable> SourceDatabaseTables
        {
            get
            {
                return _databaseSynchronizerInternal.SourceDatabaseTablesField ?? (_databaseSynchronizerInternal.SourceDatabaseTablesField = new List<DataTable>());
            }
        }


        public ReadDataFromSourceDatabaseDelegate ReadDataFromSourceDatabase { get; set; }

        public void DoWork(int ignoreCounters)
        {
            _databaseSynchronizerInternal.DoWorkInternal(ignoreCounters);
        }

        /// <summary>
        /// Null stays null. Every space becomes an underscore, so "Order Details" becomes
        /// "Order_Details"; all other characters are kept.
        /// </summary>
        public string FixName(string sourceName)
        {
            if (sourceName == null)
            {
                return null;
            }
            return sourceName.Replace(" ", "_");
        }

    }
}
