// Stand-in for the host program: it composes the MEF exports of ManagedServiceBase, starts the one
// whose Option is its argument (-ts: tag subscription, -tags: the tag services stand-in) and
// disposes it when Ctrl+C or SIGTERM sets the shutdown event.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.TagSubscription;

namespace ServiceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            using var service = Start(args.FirstOrDefault() ?? string.Empty, shutdownEvent);
            if (service == null)
            {
                Console.Error.WriteLine("No service has the option '{0}'; use -ts or -tags.", args.FirstOrDefault());
                return 1;
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                shutdownEvent.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                shutdownEvent.Set();
            });
            shutdownEvent.WaitOne();
            return 0;
        }

        /// <summary>Creates the exported service whose Option metadata is option, or returns null.</summary>
        public static ManagedServiceBase? Start(string option, ManualResetEvent shutdownEvent)
        {
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(TagSubscriptionService).Assembly),
                new AssemblyCatalog(typeof(TagServices.TagServicesStandIn).Assembly));
            var container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);
            return container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(export => option.Equals(export.Metadata["Option"]))?.Value;
        }
    }
}
