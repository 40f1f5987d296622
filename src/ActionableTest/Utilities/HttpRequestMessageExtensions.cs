/*
 * Reads the first value of a request header and converts it to T, returning default(T) when the
 * header is missing or its first value is null.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Net.Http;

namespace ActionableTest.Utilities
{
    public static class HttpRequestMessageExtensions
    {
        public static T GetFirstHeaderValueOrDefault<T>(
            this HttpRequest request, string headerKey)
        {
            T value = default;
            if (request.Headers.TryGetValue(headerKey, out var headerValues))
            {
                var headerValue = headerValues.FirstOrDefault();
                if (headerValue != null)
                {
                    // Convert.ChangeType throws on unconvertible text, e.g. "abc" to int gives
                    // FormatException.
                    return (T)Convert.ChangeType(headerValue, typeof(T));
                }
  
            }
            return value;
        }
    
    }
}
