// Stand-in for the point-of-sale host program's plug-in API (PluginContext and its services), written for this
// project so that the plug-ins build and run without the host: called members only. The host side (the example
// FrontHost and the tests) sets it up with HostStandIn.Setup and gives it the data of a run.
// Licence: Licensing.IsEnabled always answers false, and every Register... call made by a plug-in assembly that
// carries [PluginLicenseModuleId] throws LicenseRestrictionException, as the licence server always refuses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public partial interface ILicensing
    {
        bool IsEnabled(int moduleId);
    }

    public partial interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>Notifications: subjects the host side raises.</summary>
    public partial interface INotificationService { }

    public partial interface IOperationService
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IOrder TryGetOrderById(Guid orderId);
        IProduct TryGetProductById(Guid productId);
        void AddWarningMessage(string message, string source);
    }

    public static partial class PluginContext
    {
        public static ILog Log { get; internal set; } = new HostStandIn.TextLog(Console.Out);
        public static IOperationService Operations { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        public static INotificationService Notifications => HostStandIn.Current;
        public static ILicensing Licensing { get; internal set; } = new HostStandIn.RefusingLicensing();
        public static void Shutdown() => HostStandIn.Current.ShutdownRequested = true;
    }

    /// <summary>The host's side of the stand-in: the data of a run and what the plug-ins asked of it.</summary>
    public sealed partial class HostStandIn : IOperationService, IIntegrationService
    {
        public static HostStandIn Current { get; private set; } = new HostStandIn(Path.GetTempPath(), Console.Out);

        public static HostStandIn Setup(string dataDirectory, TextWriter output)
        {
            var host = new HostStandIn(dataDirectory, output);
            Current = host;
            PluginContext.Log = new TextLog(output);
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Licensing = new RefusingLicensing();
            return host;
        }

        private HostStandIn(string dataDirectory, TextWriter output)
        {
            DataDirectory = dataDirectory;
            Output = output;
        }

        public string DataDirectory { get; }
        public TextWriter Output { get; }
        public bool ShutdownRequested { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Product> Products { get; } = new List<Product>();
        public List<User> Users { get; } = new List<User>();
        public List<string> Messages { get; } = new List<string>();
        public List<object> Registered { get; } = new List<object>();

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(DataDirectory);
            return DataDirectory;
        }

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) => Register(factory);

        /// <summary>The licence server stand-in: it refuses every plug-in that names a licence module.</summary>
        private IDisposable Register(object item)
        {
            var caller = new StackTrace().GetFrames().Select(f => f.GetMethod()?.DeclaringType?.Assembly)
                .FirstOrDefault(a => a != null && a != typeof(HostStandIn).Assembly);
            var module = caller == null ? null : LoadableTypes(caller).Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>()).FirstOrDefault(a => a != null);
            if (module != null)
                throw new LicenseRestrictionException($"Module {module.ModuleId} is not licensed on this terminal.");
            Registered.Add(item);
            return new Unregister(() => Registered.Remove(item));
        }

        /// <summary>The types of an assembly that load here (a part's WPF types do not load under Mono).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public IProduct TryGetProductById(Guid productId) => Products.FirstOrDefault(p => p.Id == productId);

        public void AddWarningMessage(string message, string source) => AddMessage("Warning", message);

        private void AddMessage(string kind, string message)
        {
            Messages.Add(message);
            Output.WriteLine($"[{kind}] {message}");
        }

        private sealed class Unregister : IDisposable
        {
            private Action action;
            public Unregister(Action action) { this.action = action; }
            public void Dispose() { action?.Invoke(); action = null; }
        }

        internal sealed class RefusingLicensing : ILicensing
        {
            public bool IsEnabled(int moduleId) => false;
        }

        internal sealed class TextLog : ILog
        {
            private readonly TextWriter output;
            public TextLog(TextWriter output) { this.output = output; }
            private void Write(string level, string message) { lock (output) output.WriteLine($"[{level}] {message}"); }
            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warn(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
            public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
            public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
            public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
        }
    }
}

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    [Serializable]
    public partial class DeviceException : Exception
    {
        public DeviceException() { }
        public DeviceException(string message) : base(message) { }
        public DeviceException(string message, Exception innerException) : base(message, innerException) { }
        protected DeviceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class DeviceNotStartedException : DeviceException
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }

    [Serializable]
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    [Serializable]
    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }
}
