// Host stand-in members for part 005 (Configurator): external operations (registered through the licence check and
// called from the host side as another plug-in would call them), messages with a display time, the terminal, its
// group, the organization fingerprint, the transport settings (server URI: the settings cloud stand-in), user log-in
// and log-out, and the plug-in packages the host's updater switches off and restarts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api
{
    public partial interface IOperationService
    {
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationNamespace, string operationName, Func<(TRequest request, string caller), TResponse> handler);
        void AddWarningMessage(string message);
        void AddWarningMessage(string message, string source, TimeSpan? displayDuration);
        void AddNotificationMessage(string message, string source, TimeSpan? displayDuration);
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        byte[] GetOrganizationFingerprint();
        ITransportSettings GetTransportSettings();
    }

    public partial interface INotificationService
    {
        IObservable<IUser> CurrentUserChanged { get; }
    }

    public partial interface ITransportSettings
    {
        string ServerUri { get; }
    }

    [Serializable]
    public partial class TransportSettings : ITransportSettings
    {
        public string ServerUri { get; set; }
    }


    public sealed partial class HostStandIn : INotificationService
    {
        public Terminal Terminal { get; set; } = new Terminal { Id = Guid.NewGuid() };
        public TerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup { Id = Guid.NewGuid() };
        public byte[] OrganizationFingerprint { get; set; } = Guid.NewGuid().ToByteArray();
        public TransportSettings TransportSettings { get; set; } = new TransportSettings { ServerUri = "http://127.0.0.1:18084" };
        /// <summary>The host raises it with the user who logged in, or null on log-out.</summary>
        public Subject<IUser> CurrentUserChanged { get; } = new Subject<IUser>();
        IObservable<IUser> INotificationService.CurrentUserChanged => CurrentUserChanged;
        /// <summary>Plug-in packages the updater switched off, and those it restarted.</summary>
        public HashSet<string> DisabledPlugins { get; } = new HashSet<string>();
        public List<string> RestartedPlugins { get; } = new List<string>();

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationNamespace, string operationName, Func<(TRequest request, string caller), TResponse> handler)
            => Register(new ExternalOperation { Namespace = operationNamespace, Name = operationName, Handler = handler });

        /// <summary>The host side: calls a registered external operation on behalf of the plug-in <paramref name="caller"/>.</summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(string operationNamespace, string operationName, TRequest request, string caller = "FrontHost")
        {
            var operation = Registered.OfType<ExternalOperation>().LastOrDefault(o => o.Namespace == operationNamespace && o.Name == operationName)
                ?? throw new InvalidOperationException($"External operation {operationNamespace}/{operationName} is not registered.");
            return ((Func<(TRequest, string), TResponse>)operation.Handler)((request, caller));
        }

        public void AddWarningMessage(string message) => AddMessage("Warning", message);

        public void AddWarningMessage(string message, string source, TimeSpan? displayDuration) => AddMessage("Warning", message);

        public void AddNotificationMessage(string message, string source, TimeSpan? displayDuration) => AddMessage("Notification", message);

        public ITerminal GetHostTerminal() => Terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public byte[] GetOrganizationFingerprint() => OrganizationFingerprint;

        public ITransportSettings GetTransportSettings() => TransportSettings;

        public sealed class ExternalOperation
        {
            public string Namespace { get; set; }
            public string Name { get; set; }
            public Delegate Handler { get; set; }
        }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public partial interface ITerminal
    {
        Guid Id { get; }
    }

    [Serializable]
    public partial class Terminal : ITerminal
    {
        public Guid Id { get; set; }
    }

    public partial interface ITerminalsGroup
    {
        Guid Id { get; }
    }

    [Serializable]
    public partial class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
    }
}
