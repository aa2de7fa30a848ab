/*
 * Writes the XML tree of a table to a file on a background thread, while the calling thread waits
 * for it to finish. A caller arriving while a refresh is running does not start another one; it
 * joins the running thread. The worker's exception is stored in a shared field and thrown on the
 * caller's thread after the join.
 */
using System;
using System.Linq;
using System.Threading;
using CoreLibrary;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Model.Database;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    public class TreeRefresher
    {
        public static TreeRefresher Instance { get; } = new TreeRefresher();

        /// <summary>
        /// Set by the caller when a refresh starts and reset to null by the worker when it ends. A
        /// null or finished thread means the next call starts a new refresh.
        /// </summary>
        private Thread _refreshThread ;

        /// <summary>
        /// Cleared just before a new refresh starts and set by the worker on failure. Every caller
        /// joined to that run throws it.
        /// </summary>
        private Exception _refreshError;

        internal TreeRefresher(){}
        public void RefreshTreeGenerateFile(string pathToSave, string tableName,string nodeName,string rootName,string elementName,string idAttributeName, string idParentName)
        {
            // A local copy is kept because the worker sets the field to null when it ends, and the
            // join still needs the thread.
            Thread threadToJoin = _refreshThread;
            // When a refresh is already running, this call's parameters are ignored. The caller
            // waits for the running refresh, which writes to its own path.
            if(threadToJoin == null || !threadToJoin.IsAlive ) 
            {
                _refreshThread = new Thread(RefreshMain);
                _refreshThread.IsBackground = true;
                RepreshParameters refreshParameters = new RepreshParameters()
                {
                    PathToSave = pathToSave,
                    TableName = tableName,
                    NodeName = nodeName,
                    RootName = rootName,
                    ElementName = elementName,
                    IdAttributeName = idAttributeName,
                    IdParentName = idParentName
                };
                threadToJoin = _refreshThread;
                _refreshError = null;
                _refreshThread.Start(refreshParameters);
            }
            // Join waits until the refresh has written the file or failed; a failure is thrown here.
            threadToJoin.Join();
            if (_refreshError != null)
            {
                throw _refreshError;
            }
        }

        /// <summary>
        /// Every path leaves the loop after one pass.
        /// </summary>
        private void RefreshMain(object refreshPars) 
        {
            RepreshParameters pars = (RepreshParameters) refreshPars;
            while (true)
            {
                System.IO.TextWriter writer = null;
                try
                {
                    // File.OpenWrite does not truncate, so any old file is deleted before writing.
                    if (System.IO.File.Exists(pars.PathToSave)) System.IO.File.Delete(pars.PathToSave);
                    writer = new System.IO.StreamWriter(System.IO.File.OpenWrite(pars.PathToSave));
                    writer.Write(new XmlGenerator().GetFullXml(pars.TableName, pars.NodeName, pars.RootName, pars.ElementName, pars.IdAttributeName, pars.IdParentName));
                    writer.Close();
                    this._refreshThread = null;
                    break;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // An error while closing is swallowed, so the original exception is the
                        // one reported.
                        if (writer != null) writer.Close();
                    }
                    catch (Exception)
                    {
                    }
                    // A failure ends the refresh, and the callers that join it are told of it.
                    _refreshError = ex;
                    this._refreshThread = null;
                    break;
                }
            }
        }
    }
}
