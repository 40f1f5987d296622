/*
 * Result envelope that pairs the e-mail and message identifiers with a callback, and carries data
 * items and errors as lists.
 */
using System.Collections.Generic;

namespace ActionableTest.Modals
{
    public class Response
    {
        public Response() { }

        public Response(string emailId, string messageUniqueId, string callback)
        {
            EmailId = emailId;
            MessageUniqueId = messageUniqueId;
            CallbackEndpoint = callback;
        }

        public string EmailId { get; set; }
        public string MessageUniqueId { get; set; }
        public string CallbackEndpoint { get; set; }
        /// <summary>
        /// Both lists start empty, so callers can add items without a null check unless a setter
        /// replaces them.
        /// </summary>
        public List<object> data { get; set; } = new List<object>();
        public List<Error> error { get; set; } = new List<Error>();
    }
    public class Error
    {
        public Error() { }

        /// <summary>
        /// Copies the three fields one by one; a null argument throws NullReferenceException.
        /// </summary>
        public Error(Error error)
        {
            ErrorCode = error.ErrorCode;
            ErrorMessage = error.ErrorMessage;
            ErrorStack = error.ErrorStack;
        }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStack { get; set; }
    }
}
