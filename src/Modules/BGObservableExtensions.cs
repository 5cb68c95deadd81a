using Bluegiga;
using Bluegiga.BLE.Events.ATTClient;
using System;
using System.IO.Ports;

namespace galtaFen.Modules
{
    /// <summary>
    /// Extension class for subscribing observables
    /// </summary>
    public static class BGObservableExtensions
    {
        /// <summary>
        /// The command is sent on each subscription, once the source is subscribed, so an answer
        /// that comes at once is not missed. Source values and errors pass through, but source
        /// completion is not forwarded.
        /// </summary>
        public static IObservable<TSource> BGSendCommand<TSource>(this IObservable<TSource> source, BGLib bglib, SerialPort serial, byte[] command)
        {
            return System.Reactive.Linq.Observable.Create<TSource>((o) =>
            {
                var subscription = source.Subscribe(
                    t => o.OnNext(t),
                    ex => {
                        o.OnError(ex);
                    },
                    () => {
                    });
                bglib.SendCommand(serial, command);
                return subscription;
            });
        }
        /// <summary>
        /// Forwards the source values and completes once the ATT client procedure has completed
        /// </summary>
        /// <typeparam name="TSource"></typeparam>
        /// <param name="source"></param>
        /// <param name="bglib"></param>
        /// <returns></returns>
        public static IObservable<TSource> BGWaitForProcedureCompleted<TSource>(this IObservable<TSource> source, BGLib bglib)
        {
            return System.Reactive.Linq.Observable.Create<TSource>((o) =>
            {
                // Declared before assignment so the lambda can remove itself after the first
                // procedure-completed event.
                ProcedureCompletedEventHandler procedureCompletedHandler = null;
                procedureCompletedHandler = (sender, args) =>
               {
                   bglib.BLEEventATTClientProcedureCompleted -= procedureCompletedHandler;
                   o.OnCompleted();
               };

                bglib.BLEEventATTClientProcedureCompleted += procedureCompletedHandler;

                // Source values and errors pass through. Source completion keeps the handler, so
                // the result completes only when the procedure-completed event fires.
                var result = source.Subscribe(
                    t => o.OnNext(t),
                    ex =>
                    {
                        bglib.BLEEventATTClientProcedureCompleted -= procedureCompletedHandler;
                        o.OnError(ex);
                    },
                    () =>
                    {
            });

                // Disposing also detaches the handler, so an early unsubscribe leaves nothing behind.
                return System.Reactive.Disposables.Disposable.Create(() =>
                {
                    bglib.BLEEventATTClientProcedureCompleted -= procedureCompletedHandler;
                    result.Dispose();
                });

            });
        }



    }
}
