using System;
using System.Net;
using System.Threading;

namespace JallaVik.Models
{
    public class AuthDB
    {
        // Supports both the 11.5 and the 12.0 database formats.
        AuthDB_11_5 _db_11_5 = new AuthDB_11_5();
        AuthDB_12_0 _db_12_0 = new AuthDB_12_0();

        public AuthDB ()
        {
        }

        public IAuthDB DB { get; private set; }

        class InitAsyncResult : IAsyncResult
        {
            public ManualResetEvent WaitHandleInternal = new ManualResetEvent(false);
            public bool IsCompletedInternal;
            public object State;
            public HttpStatusCode Code;

            public object AsyncState { get { return State; } }
            public WaitHandle AsyncWaitHandle { get { return WaitHandleInternal; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return IsCompletedInternal; } }
        }

        public void BeginInit (object token, AsyncCallback callback)
        {
            // Token becomes AsyncState; Code starts as OK until a handler overwrites it.
            var ar = new InitAsyncResult() { IsCompletedInternal = false, Code = HttpStatusCode.OK, State = token };

            // Attached on each init, because both are detached once an init ends, so a retry
            // after a failed init is answered too.
            _db_11_5.RefreshCompleted += RefreshCompleted_11_5;
            _db_12_0.RefreshCompleted += RefreshCompleted_12_0;

            _db_12_0.RefreshAsync(ar);

            // The callback runs on a new thread right away, usually before either refresh
            // finishes, so EndInit may be called early and blocks until a handler sets the wait
            // handle.
            new Thread(()=>{callback(ar);}).Start();
        }

        public HttpStatusCode EndInit (IAsyncResult ar)
        {
            // Blocks until a refresh handler signals; if neither handler ever fires, this wait
            // never returns.
            ar.AsyncWaitHandle.WaitOne();

            return (ar as InitAsyncResult).Code;
        }

        void RefreshCompleted_12_0 (object sender, RefreshCompletedEventArgs args)
        {
            // Forbidden counts as a successful connection; any other code falls through to the
            // 11.5 attempt, passing the same async result along as the token.
            if (args.Code == HttpStatusCode.OK || args.Code == HttpStatusCode.Forbidden)
            {
                // This is the preferred database format.
                _db_12_0.RefreshCompleted -= RefreshCompleted_12_0;
                _db_11_5.RefreshCompleted -= RefreshCompleted_11_5;
                
                DB = _db_12_0;

                var a = args.Token as InitAsyncResult;
                a.Code = args.Code;
                a.IsCompletedInternal = true;
                a.WaitHandleInternal.Set();
            }
            else
            {
                // Attempt 11.5 connection.
                _db_11_5.RefreshAsync(args.Token);
            }
        }

        void RefreshCompleted_11_5 (object sender, RefreshCompletedEventArgs args)
        {
            if (args.Code == HttpStatusCode.OK || args.Code == HttpStatusCode.Forbidden)
            {
                // DB stays unchanged when 11.5 also fails; the caller sees the 11.5 status code.
                DB = _db_11_5;
            }

            // Both handlers are detached after the 11.5 attempt whatever its outcome, so a later
            // refresh on either database no longer reaches this object until BeginInit runs again.
            _db_12_0.RefreshCompleted -= RefreshCompleted_12_0;
            _db_11_5.RefreshCompleted -= RefreshCompleted_11_5;
            
            var a = args.Token as InitAsyncResult;
            a.Code = args.Code;
            a.IsCompletedInternal = true;
            a.WaitHandleInternal.Set();
        }
    }
}
