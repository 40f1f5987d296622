/*
 * Replaces the framework's success check with one that throws an exception carrying the status
 * code and the response body, which callers can log or inspect.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ActionableTest.Utilities
{
    public static class HttpResponseMessageExtensions
    {
        public static void EnsureSuccessStatusCode(
            this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) 
                return;

            // The body is read synchronously before disposal, because it cannot be read after the
            // content is disposed.
            string content = response.Content
                .ReadAsStringAsync()
                .GetAwaiter()
                .GetResult();

            if(response.Content !=null)
            response.Content.Dispose();

            // The response body becomes the exception message, and StatusCode keeps the status.
            throw new SimpleHttpResponseException(
                response.StatusCode, content);
        }
    }
    public class SimpleHttpResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public SimpleHttpResponseException(
            HttpStatusCode statusCode, string content)
            : base(content)
        {
            StatusCode = statusCode;
        }
    }
}
