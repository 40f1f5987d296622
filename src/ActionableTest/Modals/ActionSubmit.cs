/*
 * Carries the fields that RvwBinderService reads by name after serializing the request: MessageId,
 * CallbackEndpoint, payload and payloadobj.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ActionableTest.Modals
{
    public class ActionSubmit
    {
        public string Action { get; set; }

        /// <summary>
        /// Only MessageId is validated, yet the binder also indexes three '~' parts from it.
        /// </summary>
        [Required(ErrorMessage = "Message Id is mandatory for the Request")]
        public string MessageId { get; set; }

        public string Id { get; set; }

        public string CallbackEndpoint { get; set; }

        public List<Object> payload { get; set; }

        public Object payloadobj { get; set; }


    }
}
