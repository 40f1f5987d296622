using System.ComponentModel.DataAnnotations;

namespace sendActionablemessages.Model
{
    public class Request
    {
        /// <summary>
        /// Required rejects null and, by default, empty strings.
        /// </summary>
        [Required(ErrorMessage = "Mail id is mandatory for the Request")]
        public string mailId { get; set; }

        [Required(ErrorMessage = "Mail Subject is mandatory for the Request")]
        public string mailSubject { get; set; }
        
        public string guid { get; set; }

        /// <summary>
        /// This is untyped, so its runtime shape depends on the serializer that binds the request.
        /// </summary>
        public object additionalInfo { get; set; }

    }
}
