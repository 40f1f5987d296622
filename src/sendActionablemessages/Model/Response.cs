using System.Collections.Generic;

namespace sendActionablemessages.Model
{
    public class Response
    {
        public string message { get; set; }

        /// <summary>
        /// Both lists start empty, so callers can add to them without null checks.
        /// </summary>
        public List<object> data { get; set; } = new List<object>();

        public List<Error> error { get; set; } = new List<Error>();

        public Response()
        {
        
        }

        /// <summary>
        /// Only emailId is stored, in message. The other two arguments are ignored.
        /// </summary>
        public Response(string emailId,  string messageUniqueId, string callback)
        {
          
            message = emailId;
        }
    }
    
}
