// Stand-in for the host's logging service: one line a message on standard output, with its
// kind, id and text.
using System;

namespace Lornevia.CommonAndInterfaces.Utility.Logging
{
    public enum MessageType
    {
        Warning
    }

    public static class MsgLog
    {
        public static bool IsOk { get; private set; }

        public static void Initialize(IServiceProvider integrator)
        {
            IsOk = true;
        }

        public static void LogDebugMessage(string text)
        {
            Write("Debug", "", text);
        }

        public static void LogMaintenanceMessage(string text)
        {
            Write("Maintenance", "", text);
        }

        public static void LogInfoMessageByID(string id, string text, string details)
        {
            Write("Info", id, text + details);
        }

        public static void LogErrorMessageByID(string id, string text, string details)
        {
            Write("Error", id, text + details);
        }

        public static void LogOperationalAlarmMessageByID(string id, string text, string details)
        {
            Write("Alarm", id, text + details);
        }

        public static void LogExMessage(string text, Exception ex, MessageType type, bool maintenance)
        {
            Write(type.ToString(), "", text + ": " + ex.Message);
        }

        private static void Write(string kind, string id, string text)
        {
            Console.WriteLine(kind + " " + id + " " + text);
        }
    }
}
