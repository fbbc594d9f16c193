/*
 * Exception that keeps the HTTP status of a failed service call.
 */
using System;
using System.Net;

class ServiceException : Exception {
 public HttpStatusCode Status;
 public ServiceException(HttpStatusCode status, string message) : base(message) { Status = status; }
}
