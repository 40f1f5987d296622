/*
 * Drives the card sender end to end. Each test posts a command with a mail id, a subject and an
 * optional guid and additionalInfo, and puts the caller's Basic credentials in the Authorization1
 * header. It sends this to a host of sendActionablemessages.Program and checks the answer. Card
 * reads back the mail recorded in the outbox, and the queue test reads the database row directly.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("stand-ins")]
    public class SendActionableMessagesTests
    {
        /// <summary>
        /// The success body as the service sends it, a JSON string with its quotes.
        /// </summary>
        private const string Sent = "\"Mail has been sent successfuly\"";
        private readonly StandIns _standIns;

        public SendActionableMessagesTests(StandIns standIns) => _standIns = standIns;

        /// <summary>
        /// caller is user:password for Basic credentials; the default pair passes the RVW check and
        /// "rvw-client:wrong" does not.
        /// </summary>
        private async Task<(HttpStatusCode Status, string Body)> Command(string mailId, string subject, string guid = null, string additionalInfo = null, string caller = "rvw-client:rvw-secret",
            params (string, string)[] settings)
        {
            var client = _standIns.Program<sendActionablemessages.Program>(settings).CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, "api/sendActionablemessages")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { mailId, mailSubject = subject, guid, additionalInfo = additionalInfo == null ? null : JObject.Parse(additionalInfo) }),
                    Encoding.UTF8, "application/json")
            };
            // Sends the credentials in a header named Authorization1 rather than the standard
            // Authorization header.
            request.Headers.Add("Authorization1", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(caller)));
            var response = await client.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        /// <summary>The card in the one mail whose text holds the marker, after checking that it went to mailId.</summary>
        private JObject Card(string mailId, string marker)
        {
            var message = _standIns.Sent("mail", marker)["message"];
            Assert.Equal(mailId, (string)message["toRecipients"][0]["emailAddress"]["address"]);
            var html = (string)message["body"]["content"];
            // Takes the text between the end of the opening script tag and </script>, which is the
            // card JSON that SendCardAsync placed there.
            var start = html.IndexOf('>', html.IndexOf("<script")) + 1;
            return JObject.Parse(html.Substring(start, html.IndexOf("</script>") - start));
        }

        /// <summary>
        /// Each row gives the subject, the sender, the additionalInfo JSON, the callback endpoint
        /// after coreapiops/v1/ that marks the mail, a value from the command that the card must
        /// hold, and a value from the back end or the user lookups that it must hold.
        /// </summary>
        [Theory]
        [InlineData("Time Sheet", "ana@contoso.test", null, "timesheetbooking/employees/clockout/", "E1001", "Ana Silva")]
        [InlineData("customer request", "carl@customer.test", null, "customerrequest/repairac/", "C100", null)]
        [InlineData("create part", "ana@contoso.test", null, "part/create", null, null)]
        [InlineData("approve time sheet", "ana@contoso.test", null, "timesheetbooking/employees/reject", "E1001", "E1004")]
        [InlineData("expense invoice", "ana@contoso.test", "{\"invoiceno\":\"EI-501\",\"usageid\":\"U7\",\"costcenter\":\"CC3\",\"analysiscode\":\"A1\",\"subanalysiscode\":\"S2\"}", "invoice/combovalues", "CC3", "Northwind Traders")]
        [InlineData("order based invoice", "ana@contoso.test", "{\"invoiceno\":\"OI-701\"}", "invoice/return", "OI-701", "Fabrikam")]
        [InlineData("material request", "ana@contoso.test", null, "materialrequest/create", null, null)]
        [InlineData("material request", "ana@contoso.test", "{\"guid\":\"g-77\",\"MatReq\":\"MR-9001\"}", "materialrequest/partrequest", "g-77", "P-100 pump seal")]
        public async Task MailsTheSenderTheCardOfTheSubject(string subject, string mailId, string additionalInfo, string endpoint, string key, string backEndData)
        {
            // A fresh guid on each run keeps repeated commands apart.
            var answer = await Command(mailId, subject, Guid.NewGuid().ToString(), additionalInfo);

            Assert.Equal((HttpStatusCode.OK, Sent), answer);
            // The endpoint ends a string in the button's body, which the outbox file escapes twice: ...endpoint\\\"
            var card = Card(mailId, "coreapiops/v1/" + endpoint + "\\\\\\\"").ToString();
            // Every card carries the originator and the messageId 10~1~EMPLOYEE that the action
            // host later splits.
            Assert.Contains("\"originator\": \"7b2f7c8e-3c1d-4a55-9d0e-1f6b2a9c4e10\"", card);
            Assert.Contains("\\\"MessageId\\\":\\\"10~1~EMPLOYEE\\\"", card);
            // The facts placeholder must be replaced even for cards mailed with no back-end data.
            Assert.DoesNotContain("{{facts}}", card);
            if (key != null) Assert.Contains(key, card);
            if (backEndData != null) Assert.Contains(backEndData, card);
        }

        [Fact]
        public async Task MailsHelpForAnUnknownSubject()
        {
            // A unique subject is both unknown to the table and a marker for finding this mail.
            var subject = "Holiday " + Guid.NewGuid();
            Assert.Equal((HttpStatusCode.OK, Sent), await Command("ana@contoso.test", subject));
            var card = Card("ana@contoso.test", subject).ToString();
            // Relies on the seeded subjects coming back with these two next to each other in this
            // order.
            Assert.Contains("expense invoice, material request", card);
        }

        [Fact]
        public async Task MailsAnErrorToASenderWithNoLoginUser()
        {
            // This sender's mail id maps to no login user in the seed, so the error card goes out
            // in place of the timesheet card.
            Assert.Equal((HttpStatusCode.OK, Sent), await Command("ben@contoso.test", "time sheet"));
            // The mail id itself serves as the marker, since the error card holds it.
            Assert.Contains("No login user is mapped to your mail id for time sheet", Card("ben@contoso.test", "ben@contoso.test").ToString());
        }

        [Theory]
        [InlineData("Client_Credentials", "wrong", HttpStatusCode.OK)]
        [InlineData("password", "bot-password", HttpStatusCode.OK)]
        [InlineData("password", "wrong", HttpStatusCode.InternalServerError)]
        public async Task GetsTheMailTokenByTheConfiguredGrant(string grantType, string password, HttpStatusCode status)
        {
            // The client-credentials grant ignores the password, so a wrong one still mails. The
            // password grant fails with a wrong password, and the command answers 500 with the
            // token message.
            var answer = await Command("ana@contoso.test", "Holiday", settings: new[] { ("OamConnector:Grant_type", grantType), ("OamConnector:password", password) });
            Assert.Equal(status, answer.Status);
            Assert.Equal(status == HttpStatusCode.OK ? Sent : "\"Unable to Generate the Access token to send the mail\"", answer.Body);
        }

        [Fact]
        public async Task RefusesAWrongCaller()
        {
            // A wrong secret fails IsAuthorizedUser and is answered 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Command("ana@contoso.test", "time sheet", caller: "rvw-client:wrong")).Status);
        }

        [Fact]
        public async Task RejectsACommandWithoutMailId()
        {
            // A command with no mail id is refused with 400 before any lookup.
            Assert.Equal(HttpStatusCode.BadRequest, (await Command(null, "time sheet")).Status);
        }

        [Fact]
        public async Task SetsTheQueueRowDoneWithTheAnswer()
        {
            // REQ-0001 names a queue row from the seed; after the command that row must be marked
            // done with the answer as its message.
            var answer = await Command("ana@contoso.test", "expense invoice", "REQ-0001", "{\"invoiceno\":\"EI-404\"}");

            Assert.Equal(HttpStatusCode.OK, answer.Status);
            Assert.Contains("Inside expense invoice", answer.Body);
            using var conn = new SqlConnection(_standIns.ConnectionString);
            var command = new SqlCommand("SELECT status, message FROM adaptive_card_queue WHERE request_id = @requestId", conn);
            command.Parameters.AddWithValue("@requestId", "REQ-0001");
            var table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            Assert.Equal("C", table.Rows[0]["status"]);
            // The body is deserialized to drop the JSON quotes before it is compared with the
            // stored message.
            Assert.Equal(JsonConvert.DeserializeObject<string>(answer.Body), table.Rows[0]["message"]);
        }
    }
}
