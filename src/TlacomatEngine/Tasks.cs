/*
 * Plain data holders: EngineTask carries a job's file, print and scan settings, defaulting to
 * empty strings, one copy and duplex "none", and Report carries a route, a body and job flags.
 */
using System;
using System.Collections.Generic;

namespace TlacomatEngine
{
    sealed class EngineTask
    {
        public int Job;
        public string Type = "", Ext = "", Sha = "", Doc = "";
        public long Size;
        public int Printed;
        public bool Color;
        public List<int> Pages = new List<int>();
        public int Copies = 1;
        public string Printer = "";
        public string Duplex = "none";
        public ScanOptions Scan;
        public bool Append;
    }

    sealed class Report
    {
        public string Route;
        public object Body;
        public int Job;
        public bool EndsBusy;
        public bool CleanCache;
    }
}
