// Stand-in for the Windows Application event log's contents: writes a few Internet Explorer
// entries and one unrelated entry into Mono's local event log (MONO_EVENTLOG_TYPE=local:DIR).
using System.Diagnostics;

static class SeedEventLog
{
    static void Write(string source, EventLogEntryType type, long id, params object[] strings)
    {
        if (!EventLog.SourceExists(source))
            EventLog.CreateEventSource(source, "Application");
        EventLog.WriteEvent(source, new EventInstance(id, 0, type), strings);
    }

    static void Main()
    {
        Write("Application Error", EventLogEntryType.Error, 1000,
              "iexplore.exe", "8.0.6001.18702", "mshtml.dll", "8.0.6001.18702", "0001b2c4");
        Write("Application Hang", EventLogEntryType.Error, 1002,
              "Hanging application iexplore.exe, version 8.0.6001.18702, hang module hungapp, version 0.0.0.0, address 0x00000000.");
        Write("Internet Explorer", EventLogEntryType.Information, 1,
              "iexplore started with add-on {B1A2C3D4-0001-4000-8000-00000000BB01} enabled.");
        Write("Service Control Manager", EventLogEntryType.Information, 7036,
              "The Print Spooler service entered the running state.");
    }
}
