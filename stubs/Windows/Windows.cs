/*
 * Stand-in for the Windows Runtime types that exist only inside a packaged Windows app. The app
 * service connection is a plain channel to the packaged app: each line of standard input is a
 * request {"command": line}, the "Response" of each answer is written as a line to standard output,
 * and the end of input closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        public string FamilyName => "BelneRio";
    }

}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success }

    public sealed class AppServiceConnection
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var request = new AppServiceRequest { Message = new ValueSet { { "command", line } } };
                    RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs { Request = request });
                }
                ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
            }).Start();
            return new AsyncOperation<AppServiceConnectionStatus>(Task.FromResult(AppServiceConnectionStatus.Success));
        }
    }

    public sealed class AppServiceRequest
    {
        public ValueSet Message { get; internal set; }

        public Task SendResponseAsync(ValueSet message)
        {
            Console.Out.WriteLine(message["Response"]);
            return Task.CompletedTask;
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        public AppServiceRequest Request { get; internal set; }
    }

    public sealed class AppServiceClosedEventArgs { }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public enum AsyncStatus { Started, Completed }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TaskAwaiter<TResult> GetAwaiter();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;

        internal AsyncOperation(Task<TResult> task) { this.task = task; }

        public AsyncStatus Status => task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object> { }
}

// AppServiceProxy.cs only imports these; a namespace reaches another assembly through a type.
namespace Windows.ApplicationModel.Core { internal class Imported { } }

namespace Windows.Networking.Sockets { internal class Imported { } }

namespace Windows.UI.Core { internal class Imported { } }

namespace Windows.UI.Popups { internal class Imported { } }
