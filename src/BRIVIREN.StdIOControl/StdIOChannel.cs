using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVIREN.StdIOControl
{
    /// <summary>
    /// A 1-1 line exchange with a subprocess.
    /// </summary>
    public class StdIOChannel : IDisposable
    {
        readonly string _processPath;
        /// <summary>
        /// One timer serves every request. Each request re-arms it and a finished request stops it,
        /// so at most one deadline is pending at a time.
        /// </summary>
        readonly Timer _timeout;
        Process _proc;
        /// <summary>
        /// Set when a request timed out or the process exited mid-request; the next request then
        /// starts a fresh process instead of reusing this one.
        /// </summary>
        bool _previouslyFaulted;
        /// <summary>
        /// Non-null exactly while a request is in flight; it is the "busy" flag that later callers
        /// wait on.
        /// </summary>
        TaskCompletionSource<string> _pendingResponse;
        readonly object _sync = new();
        readonly StringBuilder _errors = new();

        /// <summary>
        /// Creates a channel to this path.
        /// </summary>
        /// <param name="processPath">Path of the process to start.</param>
        public StdIOChannel(string processPath)
        {
            _processPath = processPath;
            // Created with no due time, so it never fires until SendLine sets a deadline.
            _timeout = new Timer( TimeoutExpired );
        }

        /// <summary>
        /// Must be called with the caller able to take _sync; the old process is detached before
        /// being killed so its exit and output events cannot fail or complete the next request.
        /// </summary>
        void ReplaceProcess()
        {
            // Monitor locks are reentrant, so SendLine can call this while it already holds _sync.
            lock( _sync )
            {
                if( _proc != null )
                {
                    _proc.EnableRaisingEvents = false;
                    _proc.Exited -= ProcOnExited;
                    _proc.ErrorDataReceived -= ProcOnErrorDataReceived;
                    _proc.OutputDataReceived -= ProcOnOutputDataReceived;
                    // Gives a still-running process up to 250 ms to end by itself before it is
                    // killed.
                    _proc.WaitForExit( 250 );
                    if( !_proc.HasExited ) _proc.Kill();
                    _proc.Dispose();
                    _proc = null;
                }
                // Redirecting the standard streams requires UseShellExecute to be false.
                var p = Process.Start( new ProcessStartInfo( _processPath )
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                } );
                // A failed start throws with _proc already null and no request pending, so the
                // channel stays free and the next SendLine tries again.
                if( p == null ) throw new Exception( "Can't start process" );
                p.OutputDataReceived += ProcOnOutputDataReceived;
                p.ErrorDataReceived += ProcOnErrorDataReceived;
                p.Exited += ProcOnExited;
                // Reading starts before EnableRaisingEvents so output arriving right after start
                // is not lost; handlers are attached first for the same reason.
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                p.EnableRaisingEvents = true;
                _proc = p;
                // Only a successful restart clears the fault.
                _previouslyFaulted = false;
            }
        }


        /// <summary>
        /// Runs once the process ends, and fails only the request in flight, with all error output
        /// gathered since that request began.
        /// </summary>
        private void ProcOnExited( object sender, EventArgs eventArgs )
        {
            // The exit can be seen before the error output is read to its end; waiting without a
            // timeout drains it, so the exception carries all that the process wrote there.
            ( (Process)sender ).WaitForExit();
            TaskCompletionSource<string> taskToFail;

            lock( _sync )
            {
                // An exit with no request waiting is ignored here; the dead process is replaced on
                // the next SendLine through HasExited.
                if( _pendingResponse == null ) return;
                _previouslyFaulted = true;
                taskToFail = _pendingResponse;
                _pendingResponse = null;
            }
            // Completed outside the lock so continuations of the awaiting caller do not run while
            // _sync is held.
            taskToFail.SetException( new SubProcessDiedException( _errors.ToString() ) );
        }

        /// <summary>
        /// Runs on a timer thread; a reply that already cleared _pendingResponse makes this a
        /// no-op.
        /// </summary>
        void TimeoutExpired( object state )
        {
            TaskCompletionSource<string> taskToFail;

            lock( _sync )
            {
                // This is also a no-op when the timer fires after the exit handler has already
                // failed the request.
                if( _pendingResponse == null ) return;
                _previouslyFaulted = true;
                taskToFail = _pendingResponse;
                _pendingResponse = null;
            }
            // The process is left running here; because _previouslyFaulted is set, the next
            // request replaces it instead of reusing it.
            taskToFail.SetException( new TimeoutException( _errors.ToString() ) );
        }

        /// <summary>
        /// Sends one line and awaits exactly one response.
        /// It is the responsibility of the subprocess to provide a valid response
        /// </summary>
        /// <param name="line">Line that should be send to the subprocess.</param>
        /// <param name="timeout">Max time we should allow the subprocess to be take to answer.</param>
        /// <returns>The result/output from the process.</returns>
        public async Task<string> SendLine( string line, TimeSpan timeout )
        {
            // Each request must be a single line, or one request would yield several reply lines
            // and break the one-to-one pairing.
            if( line.Contains( "\n" ) ) throw new ArgumentException( "Can only exchange one line at a time", nameof( line ) );

            TaskCompletionSource<string> tcs = null;
            Process p = null;

            // This complicated mess is the price for trying to reuse an existing process:
            // try and grab the lock on this instance. Someone could be using it so wait for it
            // to become free.
            while( true )
            {
                TaskCompletionSource<string> lastTaskBeforeGettingTheLock;
                lock( _sync )
                {
                    // Snapshot of the busy flag; null means this caller may claim the channel now.
                    lastTaskBeforeGettingTheLock = _pendingResponse;
                    if( lastTaskBeforeGettingTheLock == null )
                    {
                        // Check if there's a viable process to use, and if there isn't
                        // start a new one.
                        if( _proc == null || _proc.HasExited || _previouslyFaulted ) ReplaceProcess();
                        p = _proc;
                        // Error output is collected per request, so the exception text only holds
                        // lines written since this request began.
                        _errors.Clear();
                        // Created without RunContinuationsAsynchronously, so the awaiting caller
                        // resumes on whichever thread completes it: the output, exit or timer
                        // callback.
                        _pendingResponse = new TaskCompletionSource<string>();
                        // Start a timer to fail the wait with a timeout exception (unless we finish first).
                        _timeout.Change( timeout, Timeout.InfiniteTimeSpan );
                        tcs = _pendingResponse;
                        break;
                    }
                }
                // We usually wait on a TaskCompletionSource that was occupied before
                // we got the lock. Because we don't lock while waiting, we might actually
                // wait on a TaskCompletionSource that is yet to come, which looks wrong
                // but is still correct (albeit slightly wasteful).
                // Yet this is the only sensible thing to do, and we'll have to accept to wait
                // on a WAIT for our WAIT :-) that may last forever.
                try
                {
                    // Any later waiter may see a newer task by the time this finishes; the loop
                    // rechecks under the lock.
                    await lastTaskBeforeGettingTheLock.Task;
                }
                catch
                {
                    // The failure belongs to the other caller; we only wait for the channel to be free.
                }
            }
            // The loop only exits through the claiming branch, which always sets p.
            Debug.Assert( p != null );

            // Write the command.
            p.StandardInput.WriteLine( line );

            // Get the result.
            var res = await tcs.Task;

            // The reply handler has already cleared the pending response; a caller that waited for the channel may
            // have begun the next request since.
            lock( _sync )
            {
                // If the wait threw, this is skipped, but the timeout and exit handlers have
                // already cleared _pendingResponse.
                // Stops the timer, unless the next request has already begun and set it for itself.
                if( _pendingResponse == null ) _timeout.Change( Timeout.Infinite, Timeout.Infinite );
            }
            return res;
        }

        /// <summary>
        /// Each output line answers the request in flight; a line that arrives with none pending is
        /// dropped.
        /// </summary>
        void ProcOnOutputDataReceived( object sender, DataReceivedEventArgs args )
        {
            TaskCompletionSource<string> tcs;
            lock( _sync )
            {
                // Never assume that a marshaled event handler will find tcs the same as it was prior to the event firing.
                tcs = args.Data == null ? null : _pendingResponse;
                // Cleared as it is taken, as the timeout and exit handlers do, so a timer that fires or a second line
                // that comes before the caller resumes finds no request left to complete.
                if( tcs != null ) _pendingResponse = null;
            }
            // A null Data marks end of stream and completes nothing; the exit handler reports that
            // case instead.
            tcs?.SetResult( args.Data );
        }

        /// <summary>
        /// Every error line is kept, even with no request pending; the buffer is emptied only when
        /// a request begins. The end-of-stream null adds an empty line.
        /// </summary>
        void ProcOnErrorDataReceived( object sender, DataReceivedEventArgs args )
        {
            lock( _sync )
            {
                _errors.AppendLine( args.Data );
            }
            // Error lines are also echoed to this process's own error stream as they arrive.
            Console.Error.WriteLine( args.Data );
        }

        /// <summary>
        /// Implements <see cref="IDisposable"/> pattern and kills the subprocess.
        /// </summary>
        public void Dispose()
        {
            // Not taken under _sync, so Dispose should not run while a request is in progress.
            var process = _proc;
            if( process != null )
            {
                process.EnableRaisingEvents = false;
                process.Exited -= ProcOnExited;
                process.ErrorDataReceived -= ProcOnErrorDataReceived;
                process.OutputDataReceived -= ProcOnOutputDataReceived;
                // The process can end between this check and Kill, so a failure to kill is
                // ignored.
                if( !process.HasExited )
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // ignored
                    }
                }
                process.Dispose();
                _proc = null;
            }
            _timeout?.Dispose();
        }
    }
}
