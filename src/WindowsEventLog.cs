/*
 * Writes messages to the Windows event log at error, warning or information level, under the
 * source "CMS Terminal Integration Service". Each writer sets the source before every entry and
 * routes any exception to WriteFailure, so logging calls do not throw to their callers.
 */
using System;

namespace SYSANO
{
    public class WindowsEventLog
    {
        public const bool ERR_LOG = true;
        public const bool EVENT_LOG = true;
        public const bool WARNING_LOG = true;

        /// <summary>
        /// Each WindowsEventLog owns its own EventLog, so Service1 and ServiceResponse write
        /// through separate objects that use the same source.
        /// </summary>
        System.Diagnostics.EventLog log;
        public WindowsEventLog()
        {
            log = new System.Diagnostics.EventLog();
        }
        public void WriteErrorLog(string message)
        {
            try
            {
                // An EventLog needs a Source before WriteEntry can succeed. Setting it on every
                // call keeps each writer usable no matter which one runs first.
                log.Source = "CMS Terminal Integration Service";
                log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
            }
            catch(Exception ex)
            {
                WriteFailure(ex);
            }
        }
        public void WriteWarning(string message)
        {
            try
            {
                log.Source = "CMS Terminal Integration Service";
                log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Warning);
            }
            catch(Exception ex)
            {
                WriteFailure(ex);
            }
        }
        public void WriteInfo(string message)
        {
            try
            {
                log.Source = "CMS Terminal Integration Service";
                log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                WriteFailure(ex);
            }
        }

        /// <summary>
        /// The failure message is written again through the same log object, with the same source;
        /// should that fail too, it goes to the console, so the caller never sees it.
        /// </summary>
        private void WriteFailure(Exception ex)
        {
            try
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception e)
            {
                Console.WriteLine("Write EventLog get error: " + e.Message);
            }
        }
    }
}
