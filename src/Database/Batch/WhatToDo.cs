/*
 * Actions the batch runner takes on each script segment. Each value is a distinct bit, so they
 * combine; for example, 6 scripts and executes.
 */
using System;

namespace DataAccessLibrary.Database.Batch
{
    [Flags]
    public enum WhatToDo
    {
        ReturnDataTable = 1,
        CreateScript = 2,
        DoSetData = 4
    }
}
