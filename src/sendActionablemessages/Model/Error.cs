namespace sendActionablemessages.Model
{
    public class Error
    {
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorStack { get; set; }
      
        public Error() { }
        /// <summary>
        /// Copies the three fields. A null argument throws NullReferenceException.
        /// </summary>
        public Error(Error error)
        {
            this.ErrorCode = error.ErrorCode;
            this.ErrorMessage = error.ErrorMessage;
            this.ErrorStack = error.ErrorStack;
        }
    }
}
