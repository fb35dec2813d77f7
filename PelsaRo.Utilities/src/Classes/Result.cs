/*
 * Generic outcome wrapper holding a success flag, data, error details, a result code and an
 * optional HTTP status, printable as JSON.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace PelsaRo.Utilities.Classes
{
    public class Result<T>
    {
        public T Data { get; set; } = default;
        public bool Success { get; set; }
        public Exception Exception { get; set; }
        public string ErrorMessage { get; set; }
        public Audit.Code ResultCode { get; set; }
        public HttpStatusCode? StatusCode { get; set; }

        public Result() { }

        /// <summary>
        /// Leaves Exception, ResultCode and StatusCode at their defaults.
        /// </summary>
        public Result(bool success, string errorMessage, T data)
        {
            Success = success;
            ErrorMessage = errorMessage;
            Data = data;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

}
