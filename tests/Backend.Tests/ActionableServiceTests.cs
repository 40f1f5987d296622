/*
 * Drives the action host end to end. Each test builds a host of ActionableTest.Program with the
 * StandIns settings and posts a card action with a bearer token for a chosen audience. It then
 * checks the status, the CARD-ACTION-STATUS header and, where it matters, the request the back end
 * recorded in the outbox. A fresh GUID marker in the payload lets Sent pick out this test's
 * recorded request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Shares one StandIns with the other class of the collection, so the services start once;
    /// xUnit does not run the classes of one collection in parallel.
    /// </summary>
    [Collection("stand-ins")]
    public class ActionableServiceTests
    {
        private readonly StandIns _standIns;

        public ActionableServiceTests(StandIns standIns) => _standIns = standIns;

        /// <summary>
        /// settings override configuration keys for this host only, such as ("Rvw:ClientSecret",
        /// "wrong"). The default audience passes validation, as the other tests show, so only
        /// RefusesATokenForAnotherAudience changes it.
        /// </summary>
        private async Task<HttpResponseMessage> Act(string messageId, string endpoint, object payload, string audience = "http://127.0.0.1", params (string, string)[] settings)
        {
            var client = _standIns.Program<ActionableTest.Program>(settings).CreateClient();
            // The body fields MessageId, CallbackEndpoint and payloadobj are what the action
            // controller binds.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/ActionableService")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { MessageId = messageId, CallbackEndpoint = endpoint, payloadobj = payload }), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", StandIns.Token(audience));
            return await client.SendAsync(request);
        }

        [Fact]
        public async Task RelaysTheActionToTheBackEndWithItsContext()
        {
            var marker = Guid.NewGuid().ToString();
            // The marker goes into remarks, so the recorded back-end request can be found by it.
            var response = await Act("10~1~EMPLOYEE", "coreapiops/v1/timesheetbooking/employees/clockin", new { employeeNo = "E1001", remarks = marker });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Submitted Successfully.", string.Join("", response.Headers.GetValues("CARD-ACTION-STATUS")));
            var sent = _standIns.Sent("rvw", marker);
            Assert.Equal("POST", (string)sent["method"]);
            Assert.Equal("coreapiops/v1/timesheetbooking/employees/clockin", (string)sent["path"]);
            Assert.Equal("E1001", (string)sent["body"]["employeeNo"]);
            // Splitting 10~1~EMPLOYEE gives the headers in order: ou id 10, language id 1 and role
            // EMPLOYEE.
            Assert.Equal(new JObject { ["context-ou-id"] = "10", ["context-lang-id"] = "1", ["context-role-name"] = "EMPLOYEE" }, sent["headers"]);
        }

        [Fact]
        public async Task RefreshesTheCardWithTheBackEndsMessage()
        {
            var marker = Guid.NewGuid().ToString();
            var response = await Act("10~1~EMPLOYEE", "coreapiops/v1/expense_invoice/edit", new { invoiceNo = marker });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var sent = _standIns.Sent("rvw", marker);
            // The edit endpoint reaches the back end as PUT, not POST, as the recorded method
            // shows.
            Assert.Equal("PUT", (string)sent["method"]);
            var card = JObject.Parse(await response.Content.ReadAsStringAsync());
            // A refreshed card comes back in the response body as a MessageCard flagged by
            // CARD-UPDATE-IN-BODY, and the status header repeats its text.
            Assert.Equal("MessageCard", (string)card["type"]);
            Assert.StartsWith("Request ", (string)card["text"]);
            Assert.Equal((string)card["text"], string.Join("", response.Headers.GetValues("CARD-ACTION-STATUS")));
            Assert.Equal("true", string.Join("", response.Headers.GetValues("CARD-UPDATE-IN-BODY")));
        }

        [Fact]
        public async Task TakesABackEndAnswerThatIsAList()
        {
            // The payload is an array, so relaying must not assume a single object.
            var response = await Act("10~1~EMPLOYEE", "coreapiops/v1/timesheetbooking/employees/approve/bulk", new[] { new { employeeNo = "E1003" }, new { employeeNo = "E1004" } });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Submitted Successfully.", string.Join("", response.Headers.GetValues("CARD-ACTION-STATUS")));
        }

        [Fact]
        public async Task AnswersAnErrorWhenTheBackEndAnswersOne()
        {
            // An endpoint the back end does not serve gives 500, whatever status the back end
            // itself answered.
            var response = await Act("10~1~EMPLOYEE", "v1/nosuchservice", new { });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }

        [Fact]
        public async Task RefusesATokenForAnotherAudience()
        {
            var response = await Act("10~1~EMPLOYEE", "coreapiops/v1/timesheetbooking/employees/clockin", new { }, "https://elsewhere.test");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task AnswersErrorCode112ForAMessageIdWithoutThreeParts()
        {
            // Two parts cannot fill three context headers, so the answer is error 112.
            var response = await Act("10~1", "coreapiops/v1/timesheetbooking/employees/clockin", new { });
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(112, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["error"][0]["errorCode"]);
        }

        [Fact]
        public async Task AnswersErrorCode112WhenTheBackEndRefusesItsToken()
        {
            // A wrong client secret makes the back end refuse the token, which gives the same
            // error 112 and the failure text in the status header.
            var response = await Act("10~1~EMPLOYEE", "coreapiops/v1/timesheetbooking/employees/clockin", new { }, settings: ("Rvw:ClientSecret", "wrong"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(112, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["error"][0]["errorCode"]);
            Assert.Equal("Error Occured in Http-Action", string.Join("", response.Headers.GetValues("CARD-ACTION-STATUS")));
        }
    }
}
