using System;
using System.Net;
using System.Threading;
using JallaVik.Models;
using NationalInstruments.Security.Authentication.Client;
using Xunit;

// The device and the logged-in session are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JallaVik.Tests
{
    /// <summary>
    /// Starts the stand-in device, logs in and connects as JallaVikPage does, and waits for the
    /// models' answers.
    /// </summary>
    static class Device
    {
        /// <summary>
        /// The callback stores the result and signals the event. If no answer comes within five
        /// seconds, the assertion fails the test rather than returning default(T).
        /// </summary>
        public static T Await<T>(Action<Action<T>> start)
        {
            T result = default(T);
            ManualResetEvent done = new ManualResetEvent(false);
            start(r => { result = r; done.Set(); });
            Assert.True(done.WaitOne(5000), "no answer");
            return result;
        }

        public static void Login(string user, string password)
        {
            Await<bool>(done =>
            {
                EventHandler<LoginCompletedEventArgs> handler = null;
                // The handler removes itself, so a later login in another test can't call this
                // test's done again.
                handler = (s, e) => { NIAuthenticator.Instance.LoginCompleted -= handler; done(true); };
                NIAuthenticator.Instance.LoginCompleted += handler;
                NIAuthenticator.Instance.LoginAsync(user, password);
            });
            // LoginCompleted fires whatever the outcome, so success is checked here on its own.
            Assert.True(NIAuthenticator.Instance.LoggedIn);
        }

        public static AuthDB Connect(HttpStatusCode expected)
        {
            return Init(new AuthDB(), expected);
        }

        public static AuthDB Init(AuthDB db, HttpStatusCode expected)
        {
            // BeginInit gets a null state; its callback calls EndInit to get the status code that
            // init ended with.
            Assert.Equal(expected, Await<HttpStatusCode>(done => db.BeginInit(null, ar => done(db.EndInit(ar)))));
            return db;
        }

        /// <summary>
        /// A fresh device in the given format, with admin logged in and connected.
        /// </summary>
        public static IAuthDB ConnectAsAdmin(string format)
        {
            // Format must be set before Reset, because Reset picks the built-in record types
            // (User3 or User, and so on) by it.
            AuthService.Format = format;
            AuthService.Reset();
            Login(Constants.ADMIN_NAME, "");
            return Connect(HttpStatusCode.OK).DB;
        }

        public static HttpStatusCode Save(IAuthDB db)
        {
            return Await<HttpStatusCode>(done =>
            {
                db.SaveCompleted += (s, e) => done(e.Code);
                db.SaveAsync();
            });
        }

        /// <summary>
        /// Adds a user with the given password and permissions, in Everyone alone, and saves.
        /// </summary>
        public static void AddUser(IAuthDB db, string name, string password, params string[] permissions)
        {
            db.NewUser(name, password, new[] { Constants.EVERYONE_NAME }, permissions);
            Assert.Equal(HttpStatusCode.OK, Save(db));
        }

        public static Models.GetUserCompletedEventArgs GetUser(IAuthDB db, string name)
        {
            return Await<Models.GetUserCompletedEventArgs>(done =>
            {
                db.GetUserCompleted += (s, e) => done(e);
                db.GetUserAsync(name);
            });
        }

        public static HttpStatusCode SetUser(IAuthDB db, User user)
        {
            return Await<HttpStatusCode>(done =>
            {
                db.SetUserCompleted += (s, e) => done(e.Code);
                db.SetUserAsync(user);
            });
        }

        public static Group Group(IAuthDB db, string name)
        {
            return AuthDBHelpers.LookupItem(name, db.Groups);
        }
    }
}
