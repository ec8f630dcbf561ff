/*
 * Declares the credential record used for device access, whose Authorized flag starts false, and
 * two exception types for unauthorized and failed device access.
 */
using JalveRen.Models;
using JalveRen.Constants;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using NLog;
using System.Web;

namespace JalveRen.Services
{
    public class AccessInfo
    {
        public bool Authorized { get; set; } = false;
        public string Password { get; set; } = null;
        public string User { get; set; } = null;
    }

    class UnauthorizedDeviceAccessException : ApplicationException
    {
        /// <summary>
        /// A shared instance that can be thrown without allocating a new one.
        /// </summary>
        public static UnauthorizedDeviceAccessException Instance = new UnauthorizedDeviceAccessException();

        public UnauthorizedDeviceAccessException() : base() { }
    }

    class ErrorDeviceAccessException : ApplicationException
    {
        public static ErrorDeviceAccessException Instance = new ErrorDeviceAccessException();

        public ErrorDeviceAccessException() : base() { }
    }
}
