/*
 * Carries the HTTP status code of a refresh request and a caller-supplied token object to a
 * completion handler.
 */
namespace JallaVik.Models
{
    using System;
    using System.Net;

    public class RefreshCompletedEventArgs : EventArgs
    {
        public RefreshCompletedEventArgs(HttpStatusCode code, object token)
        {
            Code = code;
            Token = token;
        }

        public HttpStatusCode Code { get; private set; }

        public object Token { get; private set; }
    }
}
