// Stand-in for JulMar.Atapi, the TAPI 2.x library over tapi32.dll, and for the PBX phones behind it:
// neither can be had on this machine. Only the members the gateway calls; the phone lines are read
// from TapiLines.txt beside this assembly, and calls between them follow the commands given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace JulMar.Atapi
{
    public enum TapiVersion
    {
        V21
    }

    public class TapiException : Exception
    {
        public TapiException(string message)
            : base(message)
        {
        }
    }

    public class TapiManager
    {
        internal readonly object Sync = new object();
        private TapiLine[] _lines = new TapiLine[0];
        private int _lastCallHandle;

        public TapiManager(string appName, TapiVersion version)
        {
        }

        public TapiLine[] Lines
        {
            get { return _lines; }
        }

        public bool Initialize()
        {
            string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TapiManager).Assembly.CodeBase).LocalPath), "TapiLines.txt");
            List<TapiLine> lines = new List<TapiLine>();
            foreach (string row in File.ReadAllLines(file))
            {
                string[] fields = row.Split('|');
                if (fields.Length == 3 && !row.StartsWith("#"))
                {
                    lines.Add(new TapiLine(this, fields[0].Trim(), fields[1].Trim(), fields[2].Trim()));
                }
            }
            _lines = lines.ToArray();
            return true;
        }

        public void Shutdown()
        {
            foreach (TapiLine line in _lines)
            {
                line.Close();
            }
            _lines = new TapiLine[0];
        }

        internal TapiAddress FindAddress(string number)
        {
            foreach (TapiLine line in _lines)
            {
                if (line.Addresses[0].Address == number)
                {
                    return line.Addresses[0];
                }
            }
            return null;
        }

        internal int NextCallHandle()
        {
            return Interlocked.Increment(ref _lastCallHandle);
        }
    }
}
