/*
 * Carries a fetched user, the HTTP status code of the request, and a caller-supplied token object
 * to a completion handler, which reads them through read-only properties.
 */
namespace JallaVik.Models
{
    using System;
    using System.Net;
    using NationalInstruments.Security.Authentication.Client;

    public class GetUserCompletedEventArgs : EventArgs
    {
        public GetUserCompletedEventArgs(User user, HttpStatusCode code, object token)
        {
            Code = code;
            User = user;
            Token = token;
        }

        public HttpStatusCode Code { get; private set; }

        public User User { get; private set; }

        public object Token { get; private set; }
    }
}
