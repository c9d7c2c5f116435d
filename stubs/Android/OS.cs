// Stands in for Android.Runtime, Android.OS and Android.Util of Mono.Android: the main thread is a Looper
// that the runner drives, the build is a fixed recent release, storage is a folder under the data folder,
// and the log goes to standard error.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.App;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    /// <summary>
    /// The generated Resource classes call this from their static constructors. Here their ids are read as
    /// they are (Android.Content.Res.ResourceTable), so there is nothing to update.
    /// </summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public interface IBinder { }

    public class Binder : Java.Lang.Object, IBinder { }

    public class Bundle : Java.Lang.Object, IParcelable { }

    public enum BuildVersionCodes
    {
        LollipopMr1 = 22,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static string Manufacturer => "AndroidHost";
        public static string Model => "AndroidHost";
        public static string Device => "androidhost";

        public static class VERSION
        {
            /// <summary>
            /// SdkInt is always Tiramisu (33) and Release "13" in this stub, while Android reports
            /// the release of the device it runs on.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
    }

    public static class Environment
    {
        public static string DirectoryDcim => "DCIM";


        /// <summary>
        /// Creates the folder under the data folder before returning it, unlike Android, which
        /// returns the path whether or not the directory exists.
        /// </summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Folder(System.IO.Path.Combine("external", type));

        private static Java.IO.File Folder(string path)
        {
            var file = new Java.IO.File(System.IO.Path.Combine(ActivityThread.DataDir, path));
            file.Mkdirs();
            return file;
        }
    }

    /// <summary>
    /// A message queue run by one thread. The runner prepares the main looper and runs Loop on its main
    /// thread; Loop also gives that thread a SynchronizationContext, so awaits made there come back to it.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        [ThreadStatic] private static Looper current;

        private Looper() { Thread = Thread.CurrentThread; }

        public static Looper MainLooper { get; private set; }
        public Thread Thread { get; }
        public bool IsCurrentThread => Thread.CurrentThread == Thread;

        public static Looper MyLooper() => current;

        public static void Prepare() { current ??= new Looper(); }

        public static void PrepareMainLooper()
        {
            Prepare();
            MainLooper = current;
        }

        public static void Loop()
        {
            var looper = current ?? throw new InvalidOperationException("No Looper; Looper.Prepare() wasn't called on this thread.");
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(looper));
            foreach (var action in looper.queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception from a posted action is printed and the loop goes on, unlike
                    // Android, where an uncaught exception on the looper thread ends the process.
                    Console.Error.WriteLine($"FATAL EXCEPTION: {looper.Thread.Name}{System.Environment.NewLine}{ex}");
                }
            }
        }

        /// <summary>
        /// Actions already queued still run before Loop returns, unlike Android's quit, which drops
        /// the pending messages.
        /// </summary>
        public void Quit() => queue.CompleteAdding();

        internal bool Post(Action action)
        {
            if (queue.IsAddingCompleted) return false;
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper looper;
            public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using var done = new ManualResetEventSlim();
                looper.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        public Handler() : this(Looper.MyLooper()) { }
        /// <summary>
        /// A null looper, or a thread with no Looper, falls back to the main looper here, unlike
        /// Android, which throws.
        /// </summary>
        public Handler(Looper looper) { this.looper = looper ?? Looper.MainLooper; }

        public Looper Looper => looper;

        public bool Post(Action action) => looper.Post(action);

        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => looper.Post(action));
            // Returns true even after Quit, when the action will never run; Android returns false
            // when the looper is exiting.
            return true;
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    /// <summary>The log goes to standard error, one line a message, as logcat shows it.</summary>
    public static class Log
    {
        public static int Verbose(string tag, string msg) => Write('V', tag, msg);
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);
        public static int Verbose(string tag, string format, params object[] args) => Write('V', tag, string.Format(format, args));
        public static int Debug(string tag, string format, params object[] args) => Write('D', tag, string.Format(format, args));
        public static int Info(string tag, string format, params object[] args) => Write('I', tag, string.Format(format, args));
        public static int Warn(string tag, string format, params object[] args) => Write('W', tag, string.Format(format, args));
        public static int Error(string tag, string format, params object[] args) => Write('E', tag, string.Format(format, args));

        private static int Write(char priority, string tag, string msg)
        {
            // Through the runner's output, so a log line never splits a printed reply.
            var line = $"{priority}/{tag}: {msg}";
            Android.App.ActivityThread.Print(line);
            return line.Length;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 1f;
    }
}
