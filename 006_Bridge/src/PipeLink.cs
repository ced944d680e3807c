using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using QuateRix.Protocol;

namespace Bridge
{
    /// <summary>
    /// The TormeTia AI side of the link: a named pipe the QuateRix.Revit add-in listens
    /// on. Revit's API may only ever be called from Revit's own thread, so the pipe
    /// thread does not call the API itself: it parks the order in a queue and raises
    /// an <see cref="ExternalEvent"/>, and the handler's Execute, which Revit calls
    /// on the right thread, answers it.
    /// </summary>
    internal static class PipeLink
    {
        /// <summary>
        /// An order waiting for Revit's thread, and its answer. State is 0 while it
        /// waits, 1 once Revit has taken it and 2 once the caller has given up on it.
        /// </summary>
        private sealed class PendingCall
        {
            public PipeRequest Request;
            public PipeResponse Response;
            /// <summary>
            /// Moved only by CompareExchange from 0, so exactly one side wins. Either Revit runs
            /// the order or the caller drops it, never both.
            /// </summary>
            public int State;
            public readonly ManualResetEventSlim Completed = new ManualResetEventSlim();
        }

        private static readonly ConcurrentQueue<PendingCall> queue = new ConcurrentQueue<PendingCall>();

        private static ExternalEvent wake;

        private static Thread listener;

        private static volatile bool running;

        /// <summary>The pipe each instance of Revit listens on.</summary>
        public static string PipeName
        {
            // Holds the process id, so two Revit instances on one machine never share a pipe.
            get { return "QuateRix-" + Process.GetCurrentProcess().Id.ToString(); }
        }

        /// <summary>Everything this link has been asked to do, most recent last, for the window.</summary>
        public static readonly List<string> RecentCalls = new List<string>();

        public static int CompletedCalls;

        public static bool Running
        {
            get { return running; }
        }

        public static void Start2()
        {
            if (running)
            {
                return;
            }
            // Created on Revit's thread, at startup: an ExternalEvent must be raised,
            // and the API it calls into must run, on Revit's own thread.
            if (wake == null)
            {
                // Created once and reused after a Stop and Start.
                wake = ExternalEvent.Create(new RequestHandler());
            }
            running = true;
            // A background thread, so a listener blocked on WaitForConnection does not keep Revit
            // alive at exit.
            listener = new Thread(Listen) { IsBackground = true, Name = "QuateRix link" };
            listener.Start();
            Log.Write("link started: pipe " + PipeName);
        }

        public static void Stop()
        {
            if (!running)
            {
                return;
            }
            running = false;
            try
            {
                // The listener sits blocked in WaitForConnection. Connecting once wakes it, so it
                // sees running is false and returns.
                using (NamedPipeClientStream s = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.InOut))
                {
                    s.Connect(500);
                }
            }
            catch { }
            Log.Write("link stopped");
        }

        private static void Listen()
        {
            while (running)
            {
                NamedPipeServerStream p = null;
                try
                {
                    // A fresh server instance each time round, so a new caller can connect while
                    // earlier ones are still being answered.
                    p = new NamedPipeServerStream(
                        PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.None);
                    p.WaitForConnection();
                    // The connection may be the wake-up from Stop, and that is not a caller.
                    if (!running)
                    {
                        p.Dispose();
                        return;
                    }
                    // Each caller gets its own thread so that one calling pipe cannot
                    // hold up the next.
                    NamedPipeServerStream s = p;
                    // The stream now belongs to the call thread. Clearing it keeps the catch below
                    // from disposing it.
                    p = null;
                    new Thread(() => Answer(s)) { IsBackground = true, Name = "QuateRix call" }.Start();
                }
                catch (Exception x)
                {
                    Log.Write("link: " + x.Message);
                    if (p != null)
                    {
                        p.Dispose();
                    }
                    // The pause keeps a repeating failure from spinning the loop and filling the
                    // log.
                    Thread.Sleep(1000);
                }
            }
        }

        private static void Answer(NamedPipeServerStream p)
        {
            using (p)
            {
                try
                {
                    PipeRequest q;
                    // A null read ends the loop. Each connection can carry many orders, answered
                    // one after another in order.
                    while ((q = Wire.Read<PipeRequest>(p)) != null)
                    {
                        PendingCall s = new PendingCall { Request = q };
                        // Args must not be null, because the handler lists them in the log line.
                        if (q.Args == null)
                        {
                            q.Args = new Dictionary<string, string>();
                        }
                        queue.Enqueue(s);
                        ExternalEventRequest r = wake.Raise();
                        if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
                        {
                            Log.Write("ExternalEvent.Raise: " + r.ToString());
                        }
                        // The caller's wait on each order is capped at 290 seconds.
                        if (!s.Completed.Wait(TimeSpan.FromSeconds(290)))
                        {
                            // Revit normally picks an ExternalEvent up within the second,
                            // but not while a dialog is open: the call could then wait
                            // for ever. Answer the caller, and drop the order if it never
                            // gets there, so nothing is done after the caller has gone
                            // and a retry cannot do it twice.
                            if (Interlocked.CompareExchange(ref s.State, 2, 0) == 0)
                            {
                                s.Response = new PipeResponse
                                {
                                    Id = q.Id,
                                    Ok = false,
                                    Error = "Revit did not run the call within 290 s: a "
                                        + "dialog or a command may be open in Revit. Ask "
                                        + "the user to finish it. The call was dropped "
                                        + "(nothing changed): call it again."
                                };
                            }
                            else
                            {
                                // Revit took the order first and is running it, so its real answer
                                // must be waited for and sent back, not the time-out.
                                s.Completed.Wait();
                            }
                        }
                        Wire.Write(p, s.Response);
                    }
                }
                catch (Exception x)
                {
                    Log.Write("link call: " + x.Message);
                }
            }
        }

        /// <summary>Runs one order on Revit's thread, in the open document.</summary>
        private sealed class RequestHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                PendingCall q;
                while (queue.TryDequeue(out q))
                {
                    // The caller already gave up on this order, so it must not run.
                    if (Interlocked.CompareExchange(ref q.State, 1, 0) != 0)
                    {
                        Log.Write("call " + q.Request.Tool + " skipped: it timed out before Revit was free");
                        continue;
                    }
                    Stopwatch x = Stopwatch.StartNew();
                    try
                    {
                        // Only the Ultra plan may run the tools.
                        q.Response = QuateRix.Revit.App.Allowed()
                            ? ToolDispatcher.Handle(app, q.Request)
                            : new PipeResponse { Ok = false, Error = "QuateRix needs the TormeTia Ultra plan in this Revit." };
                    }
                    catch (Exception ex)
                    {
                        // Argument and state errors carry a message meant for the caller.
                        Log.Write(string.Format("call {0} failed: {1}", q.Request.Tool, ex));
                        // An order that throws still gets an answer, so its caller never waits on
                        // a missing response.
                        q.Response = new PipeResponse
                        {
                            Ok = false,
                            Error = ex is ArgumentException || ex is InvalidOperationException
                                ? ex.Message : ex.GetType().Name + ": " + ex.Message
                        };
                    }
                    // The request's id is copied onto every answer here, whichever path made it.
                    q.Response.Id = q.Request.Id;
                    string r = string.Format(
                        "{0}({1}) {2} ms {3}",
                        q.Request.Tool,
                        string.Join(", ", q.Request.Args.Select(p => p.Key + "=" + p.Value)),
                        x.ElapsedMilliseconds,
                        q.Response.Ok
                            ? string.Format("ok, {0} chars, {1} picture(s)", q.Response.Text == null ? 0 : q.Response.Text.Length, q.Response.Images == null ? 0 : q.Response.Images.Count)
                            : "error: " + q.Response.Error);
                    Log.Write("call " + r);
                    lock (RecentCalls)
                    {
                        RecentCalls.Add(DateTime.Now.ToString("HH:mm:ss") + " " + r);
                        // Only the last 12 calls are kept.
                        if (RecentCalls.Count > 12)
                        {
                            RecentCalls.RemoveAt(0);
                        }
                    }
                    CompletedCalls++;
                    // Set last, once Response is filled in, because the waiting thread reads
                    // Response as soon as this is set.
                    q.Completed.Set();
                }
            }

            public string GetName()
            {
                return "QuateRix link";
            }
        }
    }
}
