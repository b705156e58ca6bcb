// Stand-in for Windows.ApplicationModel (package identity, activation, background tasks) of the Windows Runtime.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using ProcessorArchitecture = Windows.System.ProcessorArchitecture;

namespace Windows.ApplicationModel
{
    public sealed partial class Package
    {
        private static readonly Lazy<Package> current = new Lazy<Package>(() => new Package());

        private Package()
        {
            // The running program plays the package: its entry assembly gives the name and version.
            var name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
            var version = name.Version ?? new Version(1, 0, 0, 0);
            Id = new PackageId
            {
                Name = name.Name,
                Version = new PackageVersion
                {
                    Major = (ushort)version.Major,
                    Minor = (ushort)version.Minor,
                    Build = (ushort)Math.Max(version.Build, 0),
                    Revision = (ushort)Math.Max(version.Revision, 0),
                },
                Architecture = RuntimeInformation.ProcessArchitecture switch
                {
                    Architecture.X86 => ProcessorArchitecture.X86,
                    Architecture.X64 => ProcessorArchitecture.X64,
                    Architecture.Arm => ProcessorArchitecture.Arm,
                    Architecture.Arm64 => ProcessorArchitecture.Arm64,
                    _ => ProcessorArchitecture.Unknown,
                },
            };
        }

        /// <summary>
        /// Windows throws here for a process without package identity; this stub never does.
        /// </summary>
        public static Package Current => current.Value;

        public PackageId Id { get; }
    }

    public sealed partial class PackageId
    {
        public string Name { get; internal set; }
        public PackageVersion Version { get; internal set; }
        public ProcessorArchitecture Architecture { get; internal set; }
    }

    public partial struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public static partial class DesignMode
    {
        /// <summary>
        /// Fixed false in this stub; in Windows it is true while code runs in the XAML designer.
        /// </summary>
        public static bool DesignModeEnabled => false;
    }
}

namespace Windows.System
{
    public enum ProcessorArchitecture { X86 = 0, Arm = 5, X64 = 9, Neutral = 11, Arm64 = 12, Unknown = 65535 }
}

namespace Windows.ApplicationModel.Activation
{
    public sealed partial class LaunchActivatedEventArgs { }
}

namespace Windows.ApplicationModel.Background
{
    public enum BackgroundTaskCancellationReason { Abort = 0, Terminating = 1, LoggingOff = 2, ServicingUpdate = 3, IdleTask = 4, Uninstall = 5, ConditionLoss = 6, SystemPolicy = 7, QuietHoursEntered = 8, ExecutionTimeExceeded = 9, ResourceRevocation = 10, EnergySaver = 11 }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public interface IBackgroundTaskInstance
    {
        BackgroundTaskDeferral GetDeferral();
        event BackgroundTaskCanceledEventHandler Canceled;
    }

    public sealed partial class BackgroundTaskDeferral
    {
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Here Complete only sets IsCompleted, which Windows' deferral lacks; in Windows it tells
        /// the system the task's work is done.
        /// </summary>
        public void Complete() => IsCompleted = true;
    }

    /// <summary>The host's part: the instance the system hands a background task it runs.</summary>
    public sealed partial class SystemTaskInstance : IBackgroundTaskInstance
    {
        public BackgroundTaskDeferral Deferral { get; private set; }

        public event BackgroundTaskCanceledEventHandler Canceled;

        public BackgroundTaskDeferral GetDeferral() => Deferral = new BackgroundTaskDeferral();
    }
}
