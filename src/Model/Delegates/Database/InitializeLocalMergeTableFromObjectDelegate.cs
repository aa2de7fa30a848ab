/*
 * Callback signature receiving a file name, a Type and a MergeTableFromObject instance, returning
 * a plain object.
 */
using System;
using CoreLibrary.Interfaces;
using DataAccessLibrary.Database.FromXml;

namespace DataAccessLibrary.Model.Delegates.Database
{
    public delegate object InitializeLocalMergeTableFromObjectDelegate(string fileName,
        Type sourceType, MergeTableFromObject localMergeTableFromObject);
}
