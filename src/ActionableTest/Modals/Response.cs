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
        public System.Collections.Generic.List<object> data { get; set; } = new System.Collections.Generic.List<object>();
        public System.Collections.Generic.List<Error> error { get; set; } = new System.Collections.Generic.List<Error>();
    }
    public class Error
    {
        public Error() { }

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
