/*
 * Handles card-action callbacks posted to api/ActionableService: it checks the bearer token on the
 * request, hands the submitted action to RvwBinderService, and turns the reply into an HTTP answer
 * plus a CARD-ACTION-STATUS header. Post runs these steps in order and leaves early with 401 or
 * 500 when a check fails. After the call it picks a reply shape from the lower-cased
 * CallbackEndpoint: a plain Response envelope, or a replacement MessageCard for the listed
 * customer-request and invoice endpoints. The two private helpers read one key from a dynamic JSON
 * reply and return null when the reply is not of the expected JSON type.
 */
using ActionableTest.Modals;
using ActionableTest.Services;
using ActionableTest.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.O365.ActionableMessages.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ActionableTest.Controllers
{
    [ApiVersion("1")]
    [Produces("application/json")]
    [Route("api/[controller]")]
    [ApiController]
    public class ActionableServiceController : ControllerBase
    {
        /// <summary>
        /// Matched case-insensitively against the first word of the Authorization header.
        /// </summary>
        private const string BearerTokenType = "bearer";
        private readonly ILogger<ActionableServiceController> _logger;
        /// <summary>
        /// A copy of the options taken once in the constructor, so settings changed later are not
        /// seen by this controller instance.
        /// </summary>
        private readonly ConfigurationModel _appSettings;

        public ActionableServiceController(IOptionsMonitor<ConfigurationModel> config, ILogger<ActionableServiceController> logger)
        {
            _appSettings = config.CurrentValue;
            _logger = logger;
        }

        [HttpPost]
        [MapToApiVersion("1")]
        public async Task<ActionResult<Response>> Post([FromBody] ActionSubmit requestBody)
        {
            // Created before the try so that every catch block can add its Error entries to the
            // same envelope, which already echoes MessageId and CallbackEndpoint.
            Response res = new Response(null, requestBody.MessageId, requestBody.CallbackEndpoint);
            try
            {
                // Splits on single spaces, so "Bearer abc" gives ["Bearer", "abc"], with the
                // scheme in element 0 and the token in element 1.
                var authorization = Request.GetFirstHeaderValueOrDefault<string>("Authorization").Split(" ");
                _logger.LogDebug("Request received in for processing with auth " + authorization[0]);

                // Rejects the request with 401 unless the scheme word is "bearer" in any case and
                // the token part is non-empty.
                if (!(Request.Headers["Authorization"].ToString() != null && string.Equals(authorization[0], BearerTokenType, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrEmpty(authorization[1]))
                {
                    return StatusCode(Convert.ToInt32(HttpStatusCode.Unauthorized), "Unauthorised");
                }

                string bearerToken = authorization[1];

                var validator = new ActionableMessageTokenValidator();

                // When DomainContainsPort is set, everything from the last colon on is cut off, so
                // "myhost:5001" becomes "myhost", and the token is validated against that value.
                var result = await validator.ValidateTokenAsync(bearerToken,
                _appSettings.DomainContainsPort ? _appSettings.DomainName.Substring(0, _appSettings.DomainName.LastIndexOf(':')) : _appSettings.DomainName);

                // Writes the whole validation result, serialized to JSON, to the log before its
                // outcome is checked.
                _logger.LogError("Content of in jwt - " + JsonConvert.SerializeObject(result));

                // A failed validation always answers 401; the exception is traced only when the
                // validator supplied one.
                if (!result.ValidationSucceeded)
                {
                    if (result.Exception != null)
                    {
                        Trace.TraceError(result.Exception.ToString());
                    }

                    return StatusCode(Convert.ToInt32(HttpStatusCode.Unauthorized), "Unauthorised");
                }

                // The message id must have exactly three "~"-separated parts: "a~b~c" passes,
                // while "a~b" or "a~b~c~d" get error 112 and a 500.
                if (requestBody.MessageId.Split("~").Length != 3)
                {
                    _logger.LogError("Error Occured due to invalid messageId- " + requestBody.MessageId);
                    Error error = new Error()
                    {
                        ErrorCode = 112,
                        ErrorMessage = "Invalid Message Id format"
                    };
                    res.error.Add(error);
                    Response.Headers.Add("CARD-ACTION-STATUS", "Error Occured. Contact Support");

                    return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError), res);

                }

                // Built per request from the Rvw settings; its reply is dynamic and may be a
                // JObject, a JArray or something else, which is why the helpers check the runtime
                // type.
                RvwBinderService rvw = new RvwBinderService(_appSettings.Rvw);

                dynamic response = await rvw.bindRvw(requestBody);

                // Null when the reply is not a JObject or has no "data" key.
                var responseData = ExtractAPIElement<JToken>(response, "data");

                // The combovalues endpoint is excluded here so that a reply without data still
                // reaches its own branch below and gets a replacement card instead of this plain
                // envelope.
                if (responseData == null && requestBody.CallbackEndpoint.ToLower() != "coreapiops/v1/invoice/combovalues")
                {
                    // Prefers the reply's "description" text for the status header and falls back
                    // to a fixed message when that key is also absent.
                    responseData = ExtractAPIElement<JToken>(response, "description") ?? "Submitted Successfully.";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseData.ToString());
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), res);
                }
                else if (requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/customerrequest/exchange"
                    || requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/customerrequest/rental/"
                    || requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/customerrequest/repair"
                    || requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/customerrequest/repairac/"
                    || requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/customerrequest/sales")
                {
                    // Reads "Message" from the data element, or from the whole reply when data was
                    // null; if data is an array, the first item is used.
                    var responseMessage = ExtractAPIElementcus<JToken>(responseData ?? response, "Message") ?? "Request has been registered sucessfully.Request# will be communicated shortly";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                    // Together with the MessageCard body below, this header tells the client to
                    // replace the shown card with the returned one; the envelope res filled just
                    // above is not sent in this branch.
                    Response.Headers.Add("CARD-UPDATE-IN-BODY", "true");
                    // hideOriginalBody hides the original card content, and the card's text is the
                    // message taken from the reply or the fallback text.
                    var refreshCardMarkup = new { @context = "http://schema.org/extensions", @type = "MessageCard", hideOriginalBody = "true", text = responseMessage };
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), JObject.FromObject(refreshCardMarkup));
                }
                else if (requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/expense_invoice/edit" ||
                    requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/expense_invoice/authorize")
                {
                    // The same replacement-card pattern as the customer-request branch, with a
                    // fallback message for expense invoices.
                    var responseMessage = ExtractAPIElementcus<JToken>(responseData ?? response, "Message") ?? "Expense Invoice data saved successfully.";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                    Response.Headers.Add("CARD-UPDATE-IN-BODY", "true");
                    var refreshCardMarkup = new { @context = "http://schema.org/extensions", @type = "MessageCard", hideOriginalBody = "true", text = responseMessage };
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), JObject.FromObject(refreshCardMarkup));
                }
                else if (requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/order_invoice/edit")
                {
                    // Order-invoice edits use the same card reply with their own fallback text.
                    var responseMessage = ExtractAPIElementcus<JToken>(responseData ?? response, "Message") ?? "Order Based Invoice data authorized successfully.";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                    Response.Headers.Add("CARD-UPDATE-IN-BODY", "true");
                    var refreshCardMarkup = new { @context = "http://schema.org/extensions", @type = "MessageCard", hideOriginalBody = "true", text = responseMessage };
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), JObject.FromObject(refreshCardMarkup));
                }
                else if (requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/invoice/return")
                {
                    // Invoice returns use the same card reply with their own fallback text.
                    var responseMessage = ExtractAPIElementcus<JToken>(responseData ?? response, "Message") ?? "Invoice Returned successfully";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                    Response.Headers.Add("CARD-UPDATE-IN-BODY", "true");
                    var refreshCardMarkup = new { @context = "http://schema.org/extensions", @type = "MessageCard", hideOriginalBody = "true", text = responseMessage };
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), JObject.FromObject(refreshCardMarkup));
                }
                else if (requestBody.CallbackEndpoint.ToLower() == "coreapiops/v1/invoice/combovalues")
                {
                    // Reached both when data is present and when it is null, because the first
                    // branch skips this endpoint.
                    var responseMessage = ExtractAPIElementcus<JToken>(responseData ?? response, "Message") ?? "You will receive another card with requested data!";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                    Response.Headers.Add("CARD-UPDATE-IN-BODY", "true");
                    var refreshCardMarkup = new { @context = "http://schema.org/extensions", @type = "MessageCard", hideOriginalBody = "true", text = responseMessage };
                    return StatusCode(Convert.ToInt32(HttpStatusCode.OK), JObject.FromObject(refreshCardMarkup));
                }
                else
                {
                    // Any other endpoint reads "TransactionMessage" with the plain-object helper,
                    // so an array reply always falls back to the fixed text here.
                    var responseMessage = ExtractAPIElement<JToken>(responseData ?? response, "TransactionMessage") ?? "Submitted Successfully.";

                    res.data.Add(new JObject()
                    {
                        ["status"] = "success",
                        ["message"] = "Data Submitted Successfully"
                    });
                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage.ToString());
                }

                // Only the final else branch reaches this line; every other branch has already
                // returned.
                return StatusCode(Convert.ToInt32(HttpStatusCode.OK), res);

            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Http Error Occured- " + ex.Message);
                Error error = new Error()
                {
                    ErrorCode = 112,
                    ErrorMessage = ex.Message,
                    ErrorStack = ex.StackTrace
                };
                res.error.Add(error);

                Response.Headers.Add("CARD-ACTION-STATUS", "Error Occured in Http-Action");

                return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError), res);
            }
            catch (SimpleHttpResponseException hex)
            {
                _logger.LogError("Http Response Error Occured- " + hex.Message);

                var responseMessage = "Error in processing document";
                try
                {
                    // The exception message is expected to hold the remote JSON body, and its
                    // "description" becomes the status header.
                    var responsePayload = JsonConvert.DeserializeObject<dynamic>(hex.Message);

                    responseMessage = (string)ExtractAPIElement<JToken>(responsePayload, "description");

                    Error error = new Error()
                    {
                        ErrorCode = 112,
                        ErrorMessage = hex.Message
                    };

                    Response.Headers.Add("CARD-ACTION-STATUS", responseMessage);

                    // This path returns the bare Error object instead of the Response envelope.
                    return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError), error);
                }
                catch (Exception ex)
                {
                    Error error = new Error()
                    {
                        ErrorCode = 114,
                        ErrorMessage = ex.Message
                    };
                    res.error.Add(error);
                    Response.Headers.Add("CARD-ACTION-STATUS", "Unhandled Error occured");
                    return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError), res);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error Occured- " + ex.Message);
                Error error = new Error()
                {
                    ErrorCode = 911,
                    ErrorMessage = ex.Message,
                    ErrorStack = ex.StackTrace
                };
                res.error.Add(error);
                // Clearing first drops any headers added earlier in the try, so only this status
                // header is sent with the 911 error.
                Response.Headers.Clear();
                Response.Headers.Add("CARD-ACTION-STATUS", "Error Occured in Action");

                return StatusCode(Convert.ToInt32(HttpStatusCode.InternalServerError), res);
            }
        }

        /// <summary>
        /// Returns the value under key only when the runtime type is exactly JObject, and
        /// default(T) for anything else, including arrays. The dynamic TryGetValue call leaves data
        /// at its default when the key is missing.
        /// </summary>
        private static T ExtractAPIElement<T>(dynamic processData, string key)
        {
            if (processData.GetType() == typeof(JObject))
            {
                T data;
                processData.TryGetValue(key, out data);
                return data;
            }
            else
                return default(T);
        }
        /// <summary>
        /// Like ExtractAPIElement but also accepts a JArray, reading key from its first element.
        /// For [{"Message":"ok"}] with key "Message" it returns "ok" converted to T; an empty array
        /// or a first item without the key gives default(T).
        /// </summary>
        private static T ExtractAPIElementcus<T>(dynamic processData, string key)
        {

            if (processData.GetType() == typeof(JArray))
            {
                JArray dataArray = (JArray)processData;
                // The null-conditional operator keeps an empty array from throwing: First is null
                // there, so item is null.
                JToken item = dataArray.First?[key];
                return item != null ? item.Value<T>() : default(T);
            }
            else
            {
                if (processData.GetType() == typeof(JObject))
                {
                    T data;
                    processData.TryGetValue(key, out data);
                    return data;
                }
                else
                    return default(T);
            }
        }

    }
}
