/*
 * Writes each log line to the console and keeps a copy in an in-memory list. GetLogs joins that
 * list for fault messages, and ClearErrorList empties it. Every method, reads included, takes the
 * writer lock, so callers run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public class Logger : ILogger
    {
        private const string m_logNameSpace = "\tServiceMarshaller\t";
        private readonly ReaderWriterLock m_rwl;

        public Logger()
        {
            m_rwl = new ReaderWriterLock();
        }

        private List<string> m_logs = new List<string>();

        public void ClearErrorList()
        {
            // AcquireWriterLock throws ApplicationException if the lock is not granted within 1000
            // ms, and that exception reaches the caller.
            m_rwl.AcquireWriterLock(1000);
            m_logs.Clear();
            m_rwl.ReleaseWriterLock();
        }

        public void LogInfo(string msg)
        {
            m_rwl.AcquireWriterLock(1000);
            Console.WriteLine(GetTime() + m_logNameSpace + msg);
            // GetTime is called separately for the console line and the list entry, so the two
            // timestamps can differ slightly.
            m_logs.Add(GetTime() + m_logNameSpace + msg);
            m_rwl.ReleaseWriterLock();
        }
        
        public void LogWarning(string msg)
        {
            m_rwl.AcquireWriterLock(1000);
            Console.WriteLine(GetTime() + m_logNameSpace + "WARN:\t" + msg);
            m_logs.Add(GetTime() + m_logNameSpace + "WARN:\t" + msg);
            m_rwl.ReleaseWriterLock();
        }

        public void LogError(string msg)
        {
            m_rwl.AcquireWriterLock(1000);
            Console.WriteLine(GetTime() + m_logNameSpace + "ERROR:\t" + msg);
            m_logs.Add(GetTime() + m_logNameSpace + "ERROR:\t" + msg);
            m_rwl.ReleaseWriterLock();
        }

        public string GetLogs()
        {
            string rtnStr = "";
            m_rwl.AcquireWriterLock(1000);
            // Each entry is prefixed with a newline and a tab; an empty list gives an empty
            // string.
            m_logs.ForEach(l => rtnStr += ("\n\t" + l));
            m_rwl.ReleaseWriterLock();
            return(rtnStr);
        }

        private string GetTime()
        {
            DateTime time = DateTime.Now;              // Use current time
            // Two-digit hundredths, so 9:05:03.4 is written 09:05:03.40.
            string format = "HH:mm:ss.ff";    // Use this format
            time = time.ToLocalTime();
            return time.ToString(format);       // Convert to string
        } 
    }
}
