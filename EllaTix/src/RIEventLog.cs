/*
 * Writes a message to the Windows event log "EllaTixLog", first registering its source
 * "EllaTixLogSource" when that source does not exist yet.
 */
using System.Diagnostics;

namespace EllaTix {
	public static class RIEventLog {

		public static void WriteEntry(string message) {
			if (!EventLog.SourceExists("EllaTixLogSource")) EventLog.CreateEventSource("EllaTixLogSource","EllaTixLog");
			using (EventLog applicationLog = new EventLog()) {
				applicationLog.Source = "EllaTixLogSource";
				applicationLog.Log = "EllaTixLog";
				
				applicationLog.WriteEntry(message);
			}
		}
	}
}
