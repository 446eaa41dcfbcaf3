/*
 * An exception that carries an HTTP status code with its message.
 */
using System;

namespace Snout {
    sealed class HttpError : Exception {
        public int Status { get; private set; }
        public HttpError(int status, string message) : base(message) { Status = status; }
    }
}
