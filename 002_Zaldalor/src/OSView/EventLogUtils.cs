/*
 * Static helpers for System.Diagnostics.EventLog: CreateInstance binds a new EventLog to a named
 * log such as System or Application. WarningOrError reports whether an entry's type is Error or
 * Warning.
 */
using System;
using System.Diagnostics;

namespace Zaldalor.OSView {
	[Serializable]
	public class EventLogUtils {
		public const string LOG_TYPE_SYSTEM="System";
		public const string LOG_TYPE_APPLICATION="Application";
		public const string LOG_TYPE_SECURITY="Security";
		
		public static EventLog CreateInstance(string log) {
			return new EventLog() {
				Log = log
			};
		}
		
		public static EventLog CreateAppLogInstance() {
			return CreateInstance(LOG_TYPE_APPLICATION);
		}
		
		public static EventLog CreateSysLogInstance() {
			return CreateInstance(LOG_TYPE_SYSTEM);
		}
		
		public static bool WarningOrError(EventLogEntry entry) {
			return entry.EntryType.Equals(EventLogEntryType.Error) || entry.EntryType.Equals(EventLogEntryType.Warning);
		}
	}
}
