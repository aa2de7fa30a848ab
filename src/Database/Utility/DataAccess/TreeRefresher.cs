using System;
using System.Linq;
using System.Threading;
using CoreLibrary;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Internals.Model.Database;

namespace DataAccessLibrary.Database.Utility.DataAccess
{
    /// <summary>
    /// Writes a parent–child table out as an XML file on a background thread while the caller
    /// blocks until it finishes.
    /// </summary>
    public class TreeRefresher
    {
        public static TreeRefresher Instance { get; } = new TreeRefresher();

        private Thread _refreshThread ;

        internal TreeRefresher(){}
        public void RefreshTreeGenerateFile(string pathToSave, string tableName,string nodeName,string rootName,string elementName,string idAttributeName, string idParentName)
        {
            // If a refresh is already running, the caller joins it and starts no new one, so the
            // running thread's parameters win and this call's arguments are ignored.
            Thread threadToJoin = _refreshThread;
            if(threadToJoin == null || !threadToJoin.IsAlive ) 
            {
                _refreshThread = new Thread(RefreshMain);
                _refreshThread.IsBackground = true;
                RepreshParameters ParsOfThreads = new RepreshParameters()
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
                _refreshThread.Start(ParsOfThreads);
            }
            // Join waits without a timeout, and RefreshMain keeps retrying until it succeeds, so
            // this can block for good if the file can never be written.
            threadToJoin.Join();
        }

        private void RefreshMain(object refreshPars) 
        {
            RepreshParameters pars = (RepreshParameters) refreshPars;
            while (true)
            {
                System.IO.TextWriter wrt = null;
                try
                {
                    // The old file is deleted first because OpenWrite does not truncate, and a
                    // shorter output would otherwise leave stale bytes at the end.
                    if (System.IO.File.Exists(pars.PathToSave)) System.IO.File.Delete(pars.PathToSave);
                    wrt = new System.IO.StreamWriter(System.IO.File.OpenWrite(pars.PathToSave));
                    wrt.Write(new XmlGenerator().GetFullXml(pars.TableName, pars.NodeName, pars.RootName, pars.ElementName, pars.IdAttributeName, pars.IdParentName));
                    wrt.Close();
                    // Clearing the field lets the next call start a fresh thread.
                    this._refreshThread = null;
                    break;
                }
                catch (Exception)
                {
                    try
                    {
                        if (wrt != null) wrt.Close();
                    }
                    catch (Exception)
                    {
                    }
                    // Any failure retries the whole generation after a second, with no limit on
                    // the number of attempts.
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
