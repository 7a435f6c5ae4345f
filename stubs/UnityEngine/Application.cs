// Stand-in for the Unity engine (not Unity's code): the application's folders and platform, the
// log, and the attributes and interfaces the scripts name. The folders are settable here so a
// host can point them at folders of its own.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        private static readonly string mRoot = Path.Combine(Path.GetTempPath(), "unity-stand-in");

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string dataPath { get; set; } = mRoot + "/Data";
        public static string persistentDataPath { get; set; } = mRoot + "/persistent";
        public static string streamingAssetsPath { get; set; } = mRoot + "/Data/StreamingAssets";
        public static string temporaryCachePath { get; set; } = mRoot + "/cache";
        /// <summary>
        /// Unity reports the platform it runs on and offers no setter. Here the platform is
        /// settable and starts as LinuxPlayer whatever the host.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        internal static void Write(string message, string stackTrace, LogType type)
        {
            Console.WriteLine("[{0}] {1}", type, message);
            var handler = logMessageReceived;
            if (handler != null) handler(message, stackTrace, type);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// In this stub, Log, LogWarning and LogError hand the handlers an empty stack trace; Unity
        /// passes a captured one.
        /// </summary>
        public static void Log(object message) { Application.Write(Convert.ToString(message), "", LogType.Log); }

        public static void LogWarning(object message) { Application.Write(Convert.ToString(message), "", LogType.Warning); }

        public static void LogError(object message) { Application.Write(Convert.ToString(message), "", LogType.Error); }

        public static void LogException(Exception exception) { Application.Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception); }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
    }
}
