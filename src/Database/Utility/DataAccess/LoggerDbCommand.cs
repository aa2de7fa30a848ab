/*
 * Decorates a provider DbCommand: every property and method forwards to the wrapped command.
 * Before each execution, the wrapped command's description from CommandDescriber is written to the
 * logger at Info level. Members hidden with new and their protected Db* overrides both forward, so
 * callers holding either this type or a plain DbCommand reach the wrapped command. ForDataAdapter
 * unwraps the command for data adapters and logs it at that point.
 */
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using CoreLibrary.Interfaces.Logging;
using CoreLibrary.Logging;
using DataAccessLibrary.DataAccess.Utility;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class LoggerDbCommand : DbCommand
    {
        /// <summary>
        /// The provider command that holds all state except DesignTimeVisible.
        /// </summary>
        private readonly DbCommand _wrappedCommand;
        private readonly ILogger _logger;

        internal LoggerDbCommand(DbCommand wrappedCommand)
        {
            this._wrappedCommand = wrappedCommand;
            // The logger is taken once, when the command is built.
            this._logger = LoggerFactory.Instance.GetLogger();
        }

        public override string CommandText
        {
            get
            {
                return this._wrappedCommand.CommandText;
            }

            set
            {
                this._wrappedCommand.CommandText = value;
            }
        }

        /// <summary>
        /// A provider's data adapter takes only its own command type: the select is logged here
        /// and the wrapped command is what the adapter is given.
        /// </summary>
        internal static DbCommand ForDataAdapter(DbCommand command)
        {
            // Commands that are not LoggerDbCommand are returned unchanged and not logged.
            if (!(command is LoggerDbCommand logged))
            {
                return command;
            }
            // The entry is written when the command is handed over, before the adapter runs it. A
            // failed fill therefore still leaves a log entry.
            logged._logger.Info(CommandDescriber.Instance.GetCommandDescription(logged._wrappedCommand));
            return logged._wrappedCommand;
        }

        public override int CommandTimeout
        {
            get
            {
                return this._wrappedCommand.CommandTimeout;
            }

            set
            {
                this._wrappedCommand.CommandTimeout = value;
            }
        }

        public override CommandType CommandType
        {
            get
            {
                return this._wrappedCommand.CommandType;
            }

            set
            {
                this._wrappedCommand.CommandType = value;
            }
        }

        /// <summary>
        /// This hides the base Connection. Code holding a DbCommand reference goes through the
        /// DbConnection override instead, which forwards to the same wrapped connection.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [DefaultValue(null)]
        [Browsable(false)]
        public new DbConnection Connection
        {
            get
            {
                return this._wrappedCommand.Connection;
            }

            set
            {
                this._wrappedCommand.Connection = value;
            }
        }

        protected override DbConnection DbConnection
        {
            get
            {
                return this._wrappedCommand.Connection;
            }

            set
            {
                this._wrappedCommand.Connection = value;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return this._wrappedCommand.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get
            {
                return this._wrappedCommand.Transaction;
            }

            set
            {
                this._wrappedCommand.Transaction = value;
            }
        }

        /// <summary>
        /// An auto-property that is stored on this wrapper and not forwarded.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DefaultValue(true)]
        [DesignOnly(true)]
        [Browsable(false)]
        public override bool DesignTimeVisible { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public new DbParameterCollection Parameters
        {
            get
            {
                return this._wrappedCommand.Parameters;
            }
        }

        [DefaultValue(null)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new DbTransaction Transaction
        {
            get
            {
                return this._wrappedCommand.Transaction;
            }

            set
            {
                this._wrappedCommand.Transaction = value;
            }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get
            {
                return this._wrappedCommand.UpdatedRowSource;
            }

            set
            {
                this._wrappedCommand.UpdatedRowSource = value;
            }
        }

        public override void Cancel()
        {
            this._wrappedCommand.Cancel();
        }

        /// <summary>
        /// Both this and CreateDbParameter return a parameter made by the wrapped command, so it
        /// matches the provider type.
        /// </summary>
        public new DbParameter CreateParameter()
        {
            return this._wrappedCommand.CreateParameter();
        }

        /// <summary>
        /// Logging happens before execution, so commands that throw are logged as well.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            _logger.Info(CommandDescriber.Instance.GetCommandDescription(this._wrappedCommand));
            return this._wrappedCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// This hides the base method. Calls made through a DbCommand reference go through
        /// ExecuteDbDataReader below, which also logs once.
        /// </summary>
        public new DbDataReader ExecuteReader()
        {
            _logger.Info(CommandDescriber.Instance.GetCommandDescription(this._wrappedCommand));
            return this._wrappedCommand.ExecuteReader(CommandBehavior.Default);
        }

        public new DbDataReader ExecuteReader(CommandBehavior behavior)
        {
            _logger.Info(CommandDescriber.Instance.GetCommandDescription(this._wrappedCommand));
            return this._wrappedCommand.ExecuteReader(behavior);
        }

        public override object ExecuteScalar()
        {
            _logger.Info(CommandDescriber.Instance.GetCommandDescription(this._wrappedCommand));
            return this._wrappedCommand.ExecuteScalar();
        }

        /// <summary>
        /// Prepare and Cancel are forwarded without logging.
        /// </summary>
        public override void Prepare()
        {
            this._wrappedCommand.Prepare();
        }

        protected override DbParameter CreateDbParameter()
        {
            return this._wrappedCommand.CreateParameter();
        }

        /// <summary>
        /// Reached by the base DbCommand.ExecuteReader overloads when the caller holds a DbCommand
        /// reference.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            _logger.Info(CommandDescriber.Instance.GetCommandDescription(this._wrappedCommand));
            return this._wrappedCommand.ExecuteReader(behavior);
        }
    }
}
